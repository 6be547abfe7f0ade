/*
 * Runs one Bluetooth LE transaction as a queue of GATT commands against a single device and
 * service. Builder calls such as Read, Write, WriteStream, Check and Callback enqueue commands
 * before Start binds the BLE service and registers a broadcast receiver. Broadcast results then
 * come back through ProcessAction into Step, which settles the command in flight, issues the next
 * one and sleeps between them. When the queue is empty, or any failure occurs, Finish tears the
 * connection down on a background task and completes the Task returned by Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using AndroidX.AppCompat.App;
using Java.Util;

using LantaTix.Common;

namespace LantaTix
{
	public class BleTransactionManager : IBleConnectable
	{
		/// <summary>
		/// One queued GATT operation; the fields used depend on Command, and a command that is in
		/// flight is mutated in place while it retries or continues.
		/// </summary>
		public class GattCommand
		{
			public const int CommandRead = 1;
			public const int CommandWrite = 2;
			public const int CommandStreamWrite = 3;
			public const int CommandCheck = 4;
			public const int CommandCallback = 5;

			public int Command; // 1 - read, 2 - write, 3 - stream write, 4 - check, 5 - callback

			// UUID, callback and data for READ, WRITE, STREAM WRITE, CHECK
			public UUID Uuid;
			/// <summary>
			/// Characteristic read by CHECK; for a stream write it falls back to Uuid when no
			/// separate check characteristic is given.
			/// </summary>
			public UUID UuidCheck;
			/// <summary>
			/// For WRITE, the bytes sent; for a multiple-chunk READ, the buffer that accumulates
			/// chunks; for STREAM WRITE, the 20-byte block buffer reused for every block.
			/// </summary>
			public byte[] Data;
			public Action<UUID, byte[], bool> Callback;

			// predicate and count for CHECK
			public Func<byte[], bool> CheckPredicate;
			public Func<byte[], bool> CheckValidity;
			/// <summary>
			/// Decremented on each failed predicate; the check gives up when it reaches zero.
			/// </summary>
			public int CheckCount;

			// multiple chunks read flags and properties
			public bool IsMultipleChunksRead;
			/// <summary>
			/// Zero means the two-byte total length has not yet been read.
			/// </summary>
			public int MultipleChunksLength;

			// delay after operation (in ms)
			public int? Delay;

			// stream write parameters:
			public byte[] StreamWriteData;
			public int StreamWriteSubcommand;
			/// <summary>
			/// Block number packed into bytes 1 and 2 of each stream block.
			/// </summary>
			public int StreamWriteId;
			/// <summary>
			/// Bytes of StreamWriteData already packed, advanced by 16 per block.
			/// </summary>
			public int StreamWriteCount;

			public bool IsRead => Command == CommandRead;
			public bool IsWrite => Command == CommandWrite;
			public bool IsStreamWrite => Command == CommandStreamWrite;
			public bool IsCheck => Command == CommandCheck;
			public bool IsCallback => Command == CommandCallback;

			public override string ToString()
			{
				switch (Command)
				{
					case CommandRead: return "[READ]";
					case CommandWrite: return $"[WRITE Data = {(Data != null ? BitUtils.EncodeHexString(Data, " ") : "(no data?!)")}]";
					case CommandStreamWrite: return $"[STREAM WRITE Length = {StreamWriteData.Length}, Count = {StreamWriteCount}, Data = {(Data != null ? BitUtils.EncodeHexString(Data, " ") : "(no data?!)")}]";
					case CommandCheck: return $"[CHECK]";
					case CommandCallback: return $"[CALLBACK]";
					default: return "[UNKNOWN GATT COMMAND]";
				}
			}

			public static GattCommand None = new GattCommand();
		}

		public event EventHandler<BleTransactionManagerProgressEventArgs> Progress;

		readonly AndroidX.AppCompat.App.AppCompatActivity activity;
		readonly UUID deviceService;
		readonly Device device;
		/// <summary>
		/// Completed at most once, by Finish, with true or the error.
		/// </summary>
		readonly TaskCompletionSource<bool> tsc;

		/// <summary>
		/// Reset on every connection-state broadcast; Finish waits until connectionDelay has passed
		/// since this moment.
		/// </summary>
		DateTime connectStamp;
		Action connectCallback;

		BleServiceConnection connection;
		BleServiceReceiver receiver;
		Android.Content.Intent receiverIntent;

		/// <summary>
		/// Set by Start and cleared by Finish; while false, Step does nothing and a disconnect is
		/// not treated as an error.
		/// </summary>
		bool connectionRequested;

		/// <summary>
		/// Negative disables the length and checksum header that Write can prepend.
		/// </summary>
		int prependLength = -1;
		int connectionDelay = 5000;
		int commandDelay = 50;

		/// <summary>
		/// Non-stream progress is reported as progressTotal minus the commands still queued.
		/// </summary>
		int progressTotal;

		Queue<GattCommand> gattQueue;
		/// <summary>
		/// Snapshot of the queue as it was at Start.
		/// </summary>
		Queue<GattCommand> gattQueueBackup;
		/// <summary>
		/// Command whose GATT result is awaited; null when nothing is in flight.
		/// </summary>
		GattCommand gattCommand;

		public BleTransactionManager(AppCompatActivity activity, Device device, UUID deviceService)
		{
			if (activity == null)
				throw new ArgumentNullException(nameof(activity));
			if (device == null)
				throw new ArgumentNullException(nameof(device));

			this.activity = activity;
			this.device = device;
			this.deviceService = deviceService;

			gattQueue = new Queue<GattCommand>();
			tsc = new TaskCompletionSource<bool>();
		}

		public bool IsConnected => Service != null && Service.IsConnected;

		public bool HasDiscoveredServices => Service != null && Service.HasDiscoveredServices;

		void OnProgress(GattCommand cmd)
		{
			if (cmd.IsStreamWrite)
				Progress?.Invoke(this, new BleTransactionManagerProgressEventArgs(cmd.StreamWriteCount, cmd.StreamWriteData.Length, cmd.IsStreamWrite));
			else
				Progress?.Invoke(this, new BleTransactionManagerProgressEventArgs(progressTotal - gattQueue.Count, progressTotal, cmd.IsStreamWrite));
		}

		/// <summary>
		/// Binding with AutoCreate leads to OnServiceConnected, which connects to the device; the
		/// returned Task completes only through Finish.
		/// </summary>
		public Task Start()
		{
			gattQueueBackup = new Queue<GattCommand>(gattQueue);

			connection = new BleServiceConnection(this);

			receiver = new BleServiceReceiver(this);
			receiverIntent = activity.RegisterReceiver(receiver, BleService.MakeIntentFilter());

			activity.BindService(new Android.Content.Intent(activity, typeof(BleService)), connection, Android.Content.Bind.AutoCreate);
			connectionRequested = true;
			Platform.Debug("BTM({0:X}): Start(): connection to device {1} requested", GetHashCode(), device?.Address);

			return tsc.Task;
		}

		public void Abort()
		{
			Finish(new TaskCanceledException());
		}

		/// <summary>
		/// Teardown runs on a pool thread because it sleeps for connectionDelay minus the time
		/// since the last connection event, then for connectionDelay / 3 more, before completing
		/// the task.
		/// </summary>
		void Finish(Exception error)
		{
			Platform.Debug("BTM({0:X}): Finish(): close to device {1} requested", GetHashCode(), device?.Address);
			Task.Run(() =>
			{
				var elapsed = (int)(DateTime.Now - connectStamp).TotalMilliseconds;
				if (elapsed < connectionDelay)
					System.Threading.Thread.Sleep(connectionDelay - elapsed); // if activity didn't exist at least 3 seconds, system kills it, see: https://stackoverflow.com/questions/44790864/detect-wake-of-suspended-app

				// Cleared first so that results still arriving stop driving Step and a following
				// disconnect broadcast is ignored.
				connectionRequested = false;

				if (Service != null)
				{
					Service.Close();
					Service = null;
				}

				if (receiver != null)
				{
					activity.UnregisterReceiver(receiver);
					receiver = null;
				}

				if (connection != null)
				{
					activity.UnbindService(connection);
				}

				Platform.Debug("BTM({0:X}): Finish(): connection to device {1} closed", GetHashCode(), device?.Address);

				System.Threading.Thread.Sleep(connectionDelay / 3);

				if (error != null)
				{
					// TrySet keeps repeated Finish calls, for example an error followed by the
					// service disconnecting, from throwing; only the first outcome is logged and
					// kept.
					if (tsc.TrySetException(error))
						Platform.Debug("BTM({0:X}): Finish(): {1}", GetHashCode(), error);
				}
				else
				{
					tsc.TrySetResult(true);
				}
			});
		}

		public BleService Service { get; set; }

		/// <summary>
		/// The service can bind before or after a Finish, so the connection is only made while one
		/// is still requested.
		/// </summary>
		public void OnServiceConnected(BleService service)
		{
			Platform.Debug("BTM({0:X}): Connect() called for {1} from OnServiceConnected()", GetHashCode(), device.Address);
			Service = service;
			if (connectionRequested)
				Service.Connect(device.Address);
		}

		public void OnServiceDisconnected()
		{
			Platform.Debug("BTM({0:X}): Close() called for {1} from OnServiceDisconnected()", GetHashCode(), device.Address);
			Finish(null);
		}

		public void ProcessAction(string action, GattStatus status, string deviceName)
		{
			Platform.Debug("BTM({0:X}): ProcessAction: {1} {2} {3}", GetHashCode(), action, status, deviceName);
			// Any connection-state broadcast restarts the delay that Finish waits out.
			connectStamp = DateTime.Now;

			if (action == "com.zentavik.Toolbox.Gatt.Disconnected" && connectionRequested)
			{
				Finish(new InvalidOperationException("Unexpected disconnect from GATT service"));
				return;
			}
		}

		public void ProcessAction(string action, GattStatus status, UUID uuid, byte[] data)
		{
			Platform.Debug("BTM({0:X}): ProcessAction: {1} {2} {3} {4}", GetHashCode(), action, status, uuid, data?.Length);

			// A failed GATT status is logged and ends the transaction with an error.
			if (status != GattStatus.Success)
			{
				Platform.Error(action);
				Finish(new InvalidOperationException($"GATT operation failed with status {status}"));
				return;
			}

			switch (action)
			{
				case "com.zentavik.Toolbox.Gatt.DataWritten":
					// A write confirmation carries no data; Step treats it as completion of the
					// in-flight command.
					Step(uuid, null, isWriteCallback: true);
					break;
				case "com.zentavik.Toolbox.Gatt.DataAvailable":
					Step(uuid, data, false);
					break;
				case "com.zentavik.Toolbox.Gatt.ServicesDiscovered":
					// when discvoered services, start our "state machine"
					Platform.Debug("BTM({0:X}): ProcessAction: discovered {1} service(s)", GetHashCode(), Service?.Gatt?.Services?.Count);
					// The connect callback is posted to the UI thread, then Step with no result
					// starts the first queued command; an empty queue ends the transaction at once
					// with success.
					if (Service?.Gatt?.Services?.Count > 0)
					{
						if (connectCallback != null)
							activity.RunOnUiThread(connectCallback);
						Step(null, null, false);
						break;
					}
					Finish(new InvalidOperationException("No services discovered"));
					break;
			}
		}

		/// <summary>
		/// Lowers the fixed 5000 ms teardown wait and the default 50 ms pause between commands.
		/// </summary>
		public BleTransactionManager UseFastConnection(int commandDelay = 50, int connectionDelay = 500)
		{
			this.connectionDelay = connectionDelay;
			this.commandDelay = commandDelay;
			return this;
		}

		/// <summary>
		/// With minLength N, every later Write whose length, including any trailing zero, is at
		/// least N first sends a 7-byte header; 0 applies it to all writes.
		/// </summary>
		public BleTransactionManager PrependDataLength(int minLength = 0)
		{
			prependLength = minLength;
			return this;
		}

		public BleTransactionManager OnConnect(Action callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));
			connectCallback = callback;
			return this;
		}

		public BleTransactionManager Read(UUID uuid, Action<UUID, byte[]> callback = null, bool isMultipleChunks = false)
		{
			if (uuid == null)
				throw new ArgumentNullException(nameof(uuid));

			var cmd = new GattCommand
			{
				Command = GattCommand.CommandRead,
				Uuid = uuid,
				Data = null,
				IsMultipleChunksRead = isMultipleChunks,
			};

			if (callback != null)
			{
				// Adapted to the three-argument callback shape shared by all commands; the check
				// result is dropped.
				cmd.Callback = (arg1, arg2, checkResult) => { callback(arg1, arg2); };
			}

			gattQueue.Enqueue(cmd);
			return this;
		}

		public BleTransactionManager Write(UUID uuid, string data, Action<UUID> callback = null, bool? appendTrailing0 = null)
		{
			// String data is sent as UTF-8 and, unless told otherwise, ends with a zero byte.
			return Write(uuid, System.Text.Encoding.UTF8.GetBytes(data), callback, appendTrailing0 ?? true);
		}

		public BleTransactionManager Write(UUID uuid, byte[] data, Action<UUID> callback = null, bool appendTrailing0 = false, int? delay = null)
		{
			if (uuid == null)
				throw new ArgumentNullException(nameof(uuid));
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			byte[] chunkedData;

			int dataLength = data.Length + (appendTrailing0 ? 1 : 0);
			// Header layout: two-byte big-endian length, 0xFF, then a big-endian 32-bit checksum
			// of data at offset 3; for example a 300-byte payload starts 0x01 0x2C 0xFF.
			if (prependLength >= 0 && dataLength >= prependLength)
			{
				chunkedData = new byte[]
				{
					(byte) (dataLength / 256), (byte) (dataLength % 256),
					0xFF,
					0x00, 0x00, 0x00, 0x00
				};
				BitUtils.PutUInt32Big(BitUtils.Checksum32(data), chunkedData, 3);

				gattQueue.Enqueue(new GattCommand
				{
					Command = GattCommand.CommandWrite,
					Uuid = uuid,
					Data = chunkedData
				});
			}

			int data_transfered = 0;
			// Writes are split into 20-byte chunks; for 45 bytes without a trailing zero, chunks
			// cover offsets 0 and 20 and the last chunk holds 5 bytes.
			while (dataLength > data_transfered + 20)
			{
				chunkedData = new byte[20];
				Array.Copy(data, data_transfered, chunkedData, 0, 20);

				gattQueue.Enqueue(new GattCommand
				{
					Command = GattCommand.CommandWrite,
					Uuid = uuid,
					Data = chunkedData,
					Delay = delay,
				});

				data_transfered += 20;
				Platform.Debug("BTM: WRITE enqueued for 20 bytes packet");
			}

			if (data_transfered > 0)
			{
				chunkedData = new byte[dataLength - data_transfered];
				// The trailing zero is counted in dataLength but not copied from data; with 40
				// bytes plus a zero, the last chunk is the single byte 0x00.
				Array.Copy(data, data_transfered, chunkedData, 0, chunkedData.Length - (appendTrailing0 ? 1 : 0));

			}
			else
			{
				chunkedData = new byte[dataLength];
				Array.Copy(data, chunkedData, chunkedData.Length - (appendTrailing0 ? 1 : 0));
			}

			if (appendTrailing0)
			{
				chunkedData[chunkedData.Length - 1] = 0x00;
			}		

			var cmd = new GattCommand
			{
				Command = GattCommand.CommandWrite,
				Uuid = uuid,
				Data = chunkedData,
				Delay = delay,
			};

			// Only the final chunk carries the callback, so it fires after the whole payload has
			// been written.
			if (callback != null)
			{
				cmd.Callback = (arg1, arg2, checkResult) => { callback(arg1); };
			}

			gattQueue.Enqueue(cmd);

			Platform.Debug("BTM: WRITE enqueued for {0} bytes packet (full write complete)", cmd.Data.Length);

			return this;
		}

		readonly byte[] emptyBlock = new byte[2] { 0x00, 0x00 };
		readonly byte[] blockData = new byte[20];
		public BleTransactionManager WriteStream(UUID uuid, byte[] data, Action<UUID, byte[], bool> callback = null, UUID uuidCheck = null, Func<byte[], bool> predicate = null, Func<byte[], bool> validityCheck = null, int? writeDelay = null)
		{
			if (uuid == null)
				throw new ArgumentNullException(nameof(uuid));
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// With a separate check characteristic, defaults accept a first byte of 0x00 and treat
			// 0x00 or 0xFF as a valid read.
			if (uuidCheck != null && predicate == null)
				predicate = (b) => b[0] == 0x00;
			if (uuidCheck != null && validityCheck == null)
				validityCheck = (b) => b[0] == 0x00 || b[0] == 0xFF;

			// stream write packet:
			// byte 0x02 (type) (TYPE_DATA_STREAM)
			// byte 0x00 (block number high) (1..65535)
			// byte 0x00 (block number low) (1..65535)
			// 0x10 bytes of data
			// 1 byte checksum (8-bit sum)		

			var command = new GattCommand
			{
				Command = GattCommand.CommandStreamWrite,
				Uuid = uuid,
				UuidCheck = uuidCheck ?? uuid,
				StreamWriteData = data,
				StreamWriteSubcommand = 0x02,
				StreamWriteId = 1,
				CheckPredicate = predicate,
				CheckValidity = validityCheck,
				Delay = writeDelay < 0 ? null : writeDelay,
				Callback = callback
			};
			// Only one command is queued; Step produces each 20-byte block from it as the previous
			// block completes.
			gattQueue.Enqueue(command);

			Platform.Debug("BTM: STREAM WRITE enqueued for {0} bytes", command.StreamWriteData.Length);

			return this;
		}

		public BleTransactionManager Check(UUID uuid, Func<byte[], bool> predicate, Action<UUID, byte[], bool> callback = null, Func<byte[], bool> validityCheck = null, int? delay = null, int? count = null)
		{
			if (uuid == null)
				throw new ArgumentNullException(nameof(uuid));

			if (predicate == null)
				predicate = (b) => b[0] == 0x00;
			if (validityCheck == null)
				validityCheck = (b) => b[0] == 0x00 || b[0] == 0xFF;

			var command = new GattCommand
			{
				Command = GattCommand.CommandCheck,
				UuidCheck = uuid,
				Data = null,
				CheckPredicate = predicate,
				CheckValidity = validityCheck,
				CheckCount = count ?? 1,
				Delay = delay,
				Callback = callback
			};
			gattQueue.Enqueue(command);

			return this;
		}

		public BleTransactionManager Callback(Action callback)
		{
			if (callback == null)
				throw new ArgumentNullException(nameof(callback));

			var command = new GattCommand
			{
				Command = GattCommand.CommandCallback,
				Callback = (arg1, arg2, checkResult) => { callback(); }
			};
			gattQueue.Enqueue(command);

			return this;
		}

		/// <summary>
		/// Visits only commands still waiting in the queue, not the one in flight.
		/// </summary>
		public void WithCommands(Action<GattCommand> action)
		{
			if (action == null)
				throw new ArgumentNullException(nameof(action));
			foreach (var cmd in gattQueue)
			{
				action(cmd);
			}
		}

		/// <summary>
		/// Drives the queue: settles the in-flight command with the incoming result, which may
		/// yield a retry or a continuation, then issues the next command or finishes once the queue
		/// is empty.
		/// </summary>
		protected void Step(UUID uuid, byte[] data, bool isWriteCallback)
		{
			Platform.Debug("BTM({0:X}): STEP ({1}): {2} data length = {3} write callback = {4}", GetHashCode(), IsConnected && HasDiscoveredServices, uuid?.ToString() ?? "(no uuid)", data?.Length ?? 0, isWriteCallback);
			if (data != null)
				Platform.Debug("BTM({0:X}): STEP ({1}): data = {2}", GetHashCode(), IsConnected && HasDiscoveredServices, BitUtils.EncodeHexString(data, " "));

			// Results arriving before discovery or after Finish are ignored.
			if (!IsConnected || !HasDiscoveredServices || !connectionRequested)
				return;

			var gattService = Service.GetSupportedGattService(deviceService);
			if (gattService == null)
			{
				Platform.Debug("BTM({0:X}): GetSupportedGattService() returned null", GetHashCode());
				Finish(new InvalidOperationException($"Gatt service {deviceService} is not supported"));
				return;
			}

			GattCommand nextCommand = null;

			if (gattCommand != null)
			{
				var command = gattCommand;
				// Cleared up front so the loop below issues a command unless this one is chosen
				// again.
				gattCommand = null;

				if (command.IsCheck)
				{
					// An empty or invalid read repeats the same check without using up CheckCount.
					if (data == null || data.Length == 0 || !command.CheckValidity(data))
					{
						// invalid data
						Platform.Debug("BTM({0:X}): read isn't valid", GetHashCode());
						nextCommand = command;
					}
					else
					{
						var checkResult = command.CheckPredicate(data);
						if (!checkResult)
						{
							// failed predicate
							Platform.Debug("BTM({0:X}): read check failed (check count = {1})", GetHashCode(), command.CheckCount);
							// With CheckCount 3, three failed reads bring it to 0; the check then
							// ends with the callback receiving false, or with an error when there
							// is no callback.
							if (--command.CheckCount > 0)
							{
								// try again
								nextCommand = command;
							}
							else
							{
								if (command.Callback == null)
								{
									Finish(new InvalidOperationException("Check failed"));
									return;
								}
							}
						}
						else
						{
							// success !
							Platform.Debug("BTM({0:X}): read check succeeded", GetHashCode());
						}

						// execute the command callback regardless of the outcome
						if (nextCommand == null)
						{
							// Runs on success, or on final failure when a callback exists, passing
							// the predicate outcome.
							ExecuteCallback(command, uuid, data, checkResult);
						}
					}
				}
				else if (command.IsWrite || (command.IsRead && !command.IsMultipleChunksRead))
				{
					ExecuteCallback(command, uuid, data, false);
				}
				else if (command.IsRead)
				{
					// The first response of a multiple-chunk read must be exactly two bytes giving
					// the total length.
					if (command.MultipleChunksLength == 0)
					{
						// first chunk for multiple chunks read should report total length
						if (data.Length != 2)
						{
							Platform.Debug("BTM({0:X}): read multiple chunks length failed", GetHashCode());
							Finish(new InvalidOperationException("Multiple chunks read failed"));
							return;
						}

						// multiple chunks first package (length)
						command.MultipleChunksLength = data[0] * 256 + data[1];
						command.Data = new byte[0];
						nextCommand = command;
					}
					else
					{
						// multiple chunks subsequent packages, append data
						var dataResult = command.Data;
						var resultLength = dataResult.Length;
						Array.Resize(ref dataResult, resultLength + data.Length);
						Array.Copy(data, 0, dataResult, resultLength, data.Length);
						command.Data = dataResult;
						// Once the accumulated length equals the announced total, the callback
						// receives the whole buffer.
						if (command.MultipleChunksLength == command.Data.Length)
						{
							// got the data! 
							ExecuteCallback(command, uuid, command.Data, false);
						}
						else
						{
							nextCommand = command;
						}
					}
				}

				// A completed block either produces the next block from the same command or, when
				// all data is sent, fires the callback with the last block.
				if (command.IsStreamWrite)
				{
					if (nextCommand == null)
					{
						nextCommand = StreamWriteUpdate(command);
					}

					if (nextCommand == null)
					{
						// complete of stream write
						ExecuteCallback(command, uuid, command.Data, false);
					}
				}

				OnProgress(command);
			}

			// write callback is ignored if we didn't queue another command...
			if (gattCommand == null)
			{
				// Loops only so that callback commands, which need no GATT round trip, can run
				// back to back.
				while (gattCommand == null)
				{
					// get next command...
					if (nextCommand != null || gattQueue.TryDequeue(out nextCommand))
					{
						// The first block is packed here, since the block buffer is created only
						// when the command is first dequeued.
						if (nextCommand.IsStreamWrite && nextCommand.Data == null)
						{
							// process first write block here
							nextCommand.Data = new byte[20];
							nextCommand = StreamWriteUpdate(nextCommand);
						}

						Platform.Debug("BTM({0:X}): STEP dequeued command {1}", GetHashCode(), nextCommand);

						// A non-callback command with no UUID stops stepping without finishing the
						// task.
						if (nextCommand.Uuid == null && nextCommand.UuidCheck == null && !nextCommand.IsCallback)
						{
							Platform.Debug("BTM({0:X}): dequeued command with null UUID!", GetHashCode());
							return;
						}

						// ExecuteCallback posts to the UI thread, so the callback may run after
						// later commands have been issued.
						if (nextCommand.IsCallback)
						{
							ExecuteCallback(nextCommand, null, null, false);
							nextCommand = null;
							continue;
						}

						if (nextCommand.IsRead)
						{
							try
							{
								var characteristic = gattService.GetCharacteristic(nextCommand.Uuid);
								Service.ReadCharacteristic(characteristic);
							}
							catch (Exception ex)
							{
								Platform.Debug("BTM({0:X}): STEP error during ReadCharacteristic() call", GetHashCode());
								Finish(new InvalidOperationException("Unexpected exception", ex));
							}
						}
						else if (nextCommand.IsCheck || (nextCommand.IsStreamWrite && nextCommand.StreamWriteSubcommand == 0x04))
						{
							try
							{
								var characteristic = gattService.GetCharacteristic(nextCommand.UuidCheck);
								Service.ReadCharacteristic(characteristic);
							}
							catch (Exception ex)
							{
								Platform.Debug("BTM({0:X}): STEP error during ReadCharacteristic() call", GetHashCode());
								Finish(new InvalidOperationException("Unexpected exception", ex));
							}
						}
						else if (nextCommand.IsWrite || (nextCommand.IsStreamWrite && nextCommand.StreamWriteSubcommand == 0x02))
						{
							try
							{
								var characteristic = gattService.GetCharacteristic(nextCommand.Uuid);
								characteristic.SetValue(nextCommand.Data);
								Service.WriteCharacteristic(characteristic);
							}
							catch (Exception ex)
							{
								Platform.Debug("BTM({0:X}): STEP error during WriteCharacteristic() call", GetHashCode());
								Finish(new InvalidOperationException("Unexpected exception", ex));
							}
						}

						gattCommand = nextCommand;

						// BTM monitors "connected" event by polling Connected flag on the BleService; we want to
						// avoid the situation when connected callback is called but no commands are queued, this
						// would cause disconnect 
						if (nextCommand.IsCheck || (nextCommand.IsStreamWrite && nextCommand.StreamWriteSubcommand == 0x04))
							System.Threading.Thread.Sleep(nextCommand.Delay ?? 100);
						else
							System.Threading.Thread.Sleep(nextCommand.Delay ?? commandDelay);

						break;
					}

					// Nothing left to run: the transaction ends successfully.
					Finish(null);
					break;
				}
			}
		}

		/// <summary>
		/// Packs the next block as 0x02, a two-byte big-endian block number, up to 16 data bytes
		/// padded with zeros, and an 8-bit checksum; returns null when all data has been packed.
		/// </summary>
		GattCommand StreamWriteUpdate(GattCommand cmd)
		{
			if (cmd.StreamWriteCount < cmd.StreamWriteData.Length)
			{
				// prepare the last command
				cmd.StreamWriteId++;
				// StreamWriteId is incremented before packing, so starting from 1 the first block
				// carries 2.
				cmd.StreamWriteSubcommand = 0x02;

				// For 40 bytes the blocks carry 16, 16 and then 8 data bytes followed by 8 zero
				// bytes.
				var chunk = Math.Min(cmd.StreamWriteData.Length - cmd.StreamWriteCount, 16);
				cmd.Data[0] = 0x02;
				cmd.Data[1] = (byte)(cmd.StreamWriteId / 256);
				cmd.Data[2] = (byte)(cmd.StreamWriteId % 256);
				for (var i = 0; i < chunk; ++i)
				{
					var b = cmd.StreamWriteData[cmd.StreamWriteCount + i];
					cmd.Data[i + 3] = b;
				}
				if (chunk < 16)
					for (var i = chunk; i < 16; ++i)
						cmd.Data[i + 3] = 0x00;
				cmd.Data[19] = 0x00; // not assuming 'new byte[20]' has zeroes
				// The checksum is computed over all 20 bytes with byte 19 zeroed first, then
				// stored there.
				cmd.Data[19] = BitUtils.Checksum8(cmd.Data);

				// Advances by 16 per block, even when the last block held fewer bytes, so the
				// count can pass the data length.
				cmd.StreamWriteCount += cmd.Data.Length - 4;

				return cmd;
			}

			return null;
		}

		/// <summary>
		/// Callbacks are posted to the UI thread rather than run on the broadcast path, so they may
		/// run after Step has moved on.
		/// </summary>
		void ExecuteCallback(GattCommand cmd, UUID uuid, byte[] data, bool checkResult)
		{
			// force callback onto UI thread
			if (cmd != null && cmd.Callback != null)
				activity.RunOnUiThread(() => { cmd.Callback(uuid, data, checkResult); });
		}
	}
}
