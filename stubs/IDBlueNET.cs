// Stand-in for the Bluetooth RFID reader pen and its .NET driver, which this machine lacks.
// The pen is played by lines on standard input: "tag ID" holds that tag to the pen, "tag"
// takes it away, "press" presses the pen's button, "off" and "on" switch the pen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Cathexis.IDBlue
{
	public delegate void SearchComplete();
	public delegate void DeviceEvent();
	public delegate void DeviceActivated();
	public delegate void DeviceDeactivated();
	public delegate void ButtonPressed();
	public delegate void AsyncTagID();

	public enum IDBlueConnectionMethod { Bluetooth }

	public enum ConnectedOpMode { ReactiveButton, SelectedTagId }

	public enum ErrorCode { Success = 0, NotConnected, NoTag, WrongTag, OutOfRange }

	public struct SelectMediaObject
	{
		public string MediaID;
	}

	public class AsyncTagData
	{
		public string TagId;
	}

	public class IDBlueNET : IDisposable
	{
		const int TagBlocks = 32;

		readonly SynchronizationContext _context;
		readonly Dictionary<string, byte[][]> _tags = new Dictionary<string, byte[][]>();
		readonly List<Action> _batch = new List<Action>();
		string _tagInField;
		bool _penOn = true;
		bool _disposed;
		ConnectedOpMode _mode;

		// Nothing in this program starts a device search, so this is never raised.
#pragma warning disable 67
		public event SearchComplete OnSearchComplete;
#pragma warning restore 67
		public event DeviceEvent OnConnectFailed;
		public event DeviceActivated OnDeviceActivated;
		public event DeviceDeactivated OnDeviceDeactivated;
		public event ButtonPressed OnAsyncButtonPress;
		public event AsyncTagID OnAsyncTagID;

		public string Device { get; set; }
		public bool IsConnected { get; private set; }
		public DateTime Timestamp { get; set; }
		public bool ContinuousScanEnabled { get; set; }
		public AsyncTagData AsyncData { get; } = new AsyncTagData();

		public IDBlueNET(IDBlueConnectionMethod method)
		{
			_context = SynchronizationContext.Current ?? new SynchronizationContext();
			TextReader input = Console.In;
			Thread reader = new Thread(() =>
			{
				string line;
				while ((line = input.ReadLine()) != null)
				{
					string played = line;
					_context.Post(state => Play(played), null);
				}
			});
			reader.IsBackground = true;
			reader.Start();
		}

		void Play(string line)
		{
			if (_disposed) return;
			string[] words = line.Trim().Split(new char[] { ' ' }, 2);
			switch (words[0])
			{
				case "tag":
					_tagInField = words.Length > 1 ? words[1].Trim() : null;
					if (_tagInField == null || _tags.ContainsKey(_tagInField)) break;
					byte[][] tag = new byte[TagBlocks][];
					for (int i = 0; i < TagBlocks; i++) tag[i] = new byte[4];
					_tags[_tagInField] = tag;
					break;
				case "press":
					if (!IsConnected) break;
					if (_mode == ConnectedOpMode.ReactiveButton)
						OnAsyncButtonPress?.Invoke();
					else if (_tagInField != null)
					{
						AsyncData.TagId = _tagInField;
						OnAsyncTagID?.Invoke();
					}
					break;
				case "off":
					_penOn = false;
					Disconnect();
					break;
				case "on":
					_penOn = true;
					break;
			}
		}

		public ErrorCode BeginConnection()
		{
			_context.Post(state =>
			{
				if (_disposed) return;
				if (!_penOn)
				{
					OnConnectFailed?.Invoke();
					return;
				}
				IsConnected = true;
				OnDeviceActivated?.Invoke();
			}, null);
			return ErrorCode.Success;
		}

		public void Disconnect()
		{
			if (!IsConnected) return;
			IsConnected = false;
			_batch.Clear();
			OnDeviceDeactivated?.Invoke();
		}

		public void Dispose()
		{
			Disconnect();
			_disposed = true;
		}

		public void SetConnectedMode(ConnectedOpMode mode)
		{
			_mode = mode;
		}

		public void BeginCommands()
		{
			_batch.Clear();
		}

		/// <summary>
		/// Writes the staged blocks to the tag, or drops them when abort is true.
		/// </summary>
		public void EndCommands(bool abort)
		{
			if (!abort)
				foreach (Action write in _batch) write();
			_batch.Clear();
		}

		public ErrorCode ScanMediaId(ref SelectMediaObject mediaObject)
		{
			if (!IsConnected) return ErrorCode.NotConnected;
			if (_tagInField == null) return ErrorCode.NoTag;
			mediaObject.MediaID = _tagInField;
			return ErrorCode.Success;
		}

		public ErrorCode ReadBlocks(string mediaId, int offset, int count, ref ArrayList blocks)
		{
			ErrorCode ret = Check(mediaId, offset, count);
			if (ret != ErrorCode.Success) return ret;
			for (int i = 0; i < count; i++)
				blocks.Add(_tags[mediaId][offset + i].Clone());
			return ret;
		}

		public ErrorCode WriteBlocks(string mediaId, int offset, ArrayList blocks)
		{
			ErrorCode ret = Check(mediaId, offset, blocks.Count);
			if (ret != ErrorCode.Success) return ret;
			byte[][] tag = _tags[mediaId];
			for (int i = 0; i < blocks.Count; i++)
			{
				int index = offset + i;
				byte[] block = (byte[])((byte[])blocks[i]).Clone();
				_batch.Add(() => tag[index] = block);
			}
			return ret;
		}

		ErrorCode Check(string mediaId, int offset, int count)
		{
			if (!IsConnected) return ErrorCode.NotConnected;
			if (mediaId == null || mediaId != _tagInField) return ErrorCode.WrongTag;
			if (offset < 0 || count < 0 || offset + count > TagBlocks) return ErrorCode.OutOfRange;
			return ErrorCode.Success;
		}
	}
}
