/*
 * Reads framed binary samples from a serial port and splits them into one value series per
 * configured channel plus a shared time series. Connect opens or resumes the port and subscribes
 * sPortDataReceived. Each event reads the waiting text, and SeparateDataToChannels turns it back
 * into bytes in InBytes and parses whole frames; each parsed frame adds one scaled value to the
 * DataSeriesList buffers and one estimated timestamp to TimeList. Pause and Close unsubscribe and
 * set PleasePause, which makes a running handler discard input. Parse errors show a message and
 * pause the port, and redraws are requested at most every RefreshUIIntervalMs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;

namespace BranoNia {
	public class SerialPortChat {
		public SerialPort sPort;

		public ILog log = log4net.LogManager.GetLogger("SerialPortChat");

		public string InStr = "";
		/// <summary>
		/// Bytes received but not yet parsed. Parsed frames, together with any junk before their
		/// head, are removed from the front.
		/// </summary>
		private List<byte> InBytes = new List<byte>();
		private int readTimeOutSeconds = 2;
		public ChannelCfg ymlCfg;

		public SerialInfo si;
		private object lockingObj;
		/// <summary>
		/// One circular buffer of BufferedPoints per configured channel, index-aligned with
		/// ymlCfg.ChannelList; TimeList grows in step with them.
		/// </summary>
		public List<CircularList<long>> DataSeriesList;
		public CircularList<long> TimeList;
		/// <summary>
		/// Timestamps of frames whose head was not at the start of InBytes. Entries older than
		/// TimeList's oldest point are dropped, so Count is the number of such frames still inside
		/// the buffered window, which is checked against MaxFrameHeadWrongAllowed.
		/// </summary>
		public List<long> WrongFrameHeadTimeList;
		public bool ReadTimedOut;
		public int BufferedPoints;
		private double lastUiRefreshTime;
		/// <summary>
		/// -1 means no DataReceived event has finished yet; frames parsed before that get time 0.
		/// </summary>
		public long lastThreadStartTicks = -1;
		public long thisThreadStartTicks = -1;
		private long timeSpanFromLastThread;
		private long timeSpanEachByte;
		private int readRoundWithinInterval;
		private long firstPointTicks;
		private int payloadTotalBytes;

		/// <summary>
		/// ymlCfg and BufferedPoints must already be set, because setDataPool sizes the buffers and
		/// the frame from them.
		/// </summary>
		public void InitSerialPortChat(SerialInfo spCfgInfo) {
			this.si = spCfgInfo;
			lockingObj = new object();
			setDataPool();
		}

		public SerialPortChat(int _bufPoints) {
			BufferedPoints = _bufPoints;
			ymlCfg = ChannelCfgYamlFile.GetChannelCfg();
			si = ymlCfg.SerialCfg;
			InitSerialPortChat(si);
		}

		public bool Connect() {
			this.InStr = "";
			InBytes.Clear();
			// Pads the buffers to equal length before new frames are appended, so every channel
			// and TimeList stay index-aligned.
			fixDataCountDoNotMatch();
			if (sPort != null && sPort.IsOpen) {
				sPort.DiscardInBuffer();
				// The handler is re-added only after Pause removed it, so it is not subscribed
				// twice.
				if (this.PleasePause) {
					sPort.DataReceived += new SerialDataReceivedEventHandler(sPortDataReceived);
					this.PleasePause = false;
				}
				return true;
			} else {
				this.PleasePause = false;
				// A name that is missing or does not start with "COM" counts as unset.
				if (!(ymlCfg.SerialCfg.PortName ?? "").StartsWith("COM")) {
					System.Windows.MessageBox.Show("好象串口端口没有配置。");
					return false;
				}
				si.PortName = ymlCfg.SerialCfg.PortName;
				try {
					sPort = new SerialPort(si.PortName, si.BaudRate, (Parity)si.Parity, si.DataBits, (StopBits)si.StopBits);
				} catch (Exception e) {
					System.Windows.MessageBox.Show("打开串口报错, 好象串口设置有错: " + e.ToString());
					return false;
				}
				sPort.Handshake = (Handshake)si.Handshake;
				sPort.ReadTimeout = 1000;  // ms
				sPort.WriteTimeout = 1000;  // ms
				// A single-byte code page, so the text from ReadExisting can be encoded back into
				// the received bytes in SeparateDataToChannels.
				sPort.Encoding = System.Text.Encoding.GetEncoding("Windows-1252");
				sPort.DataReceived += new SerialDataReceivedEventHandler(sPortDataReceived);
				try {
					sPort.Open();
				} catch {
					MessageBox.Show("未能打开端口： " + si.PortName);
					this.sPort = null;
					return false;
				}
				return true;
			}
		}

		public bool PleasePause = false;
		public void Pause() {
			if (sPort != null && sPort.IsOpen) {
				this.PleasePause = true;
				sPort.DataReceived -= new SerialDataReceivedEventHandler(sPortDataReceived);
				System.Threading.Thread.Sleep(500);
			}
		}
		public void Close() {
			if (sPort != null && sPort.IsOpen) {
				this.PleasePause = true;
				sPort.DataReceived -= new SerialDataReceivedEventHandler(sPortDataReceived);
				System.Threading.Thread.Sleep(200);
				this.sPort.Close();
				this.sPort = null;
			}
		}

		/// <summary>
		/// Example: channels of 2, 2 and 4 bytes with FrameTail 1 give payloadTotalBytes 9; head
		/// "AA 55" adds 2, so frameBytesCount is 11.
		/// </summary>
		public void setDataPool() {
			DataSeriesList = new List<CircularList<long>>();
			for (int i = 0; i < ymlCfg.ChannelList.Count; ++i) {
				DataSeriesList.Add(new CircularList<long>(BufferedPoints));
			}
			this.TimeList = new CircularList<long>(BufferedPoints);
			this.WrongFrameHeadTimeList = new List<long>();
			lastUiRefreshTime = unixTime();
			this.payloadTotalBytes = ymlCfg.ChannelList.Select(o => o.NumByte).Sum();
			this.payloadTotalBytes += ymlCfg.FrameTail;
			
			getFrameHeadBytes(ymlCfg.FrameHead);
			this.frameBytesCount = this.payloadTotalBytes + frameHeadBytes.Count;
		}

		/**
		************************************************************
		* @brief 事件: 串口收到一个字节事件. 
		************************************************************
		*/
		private List<byte> frameHeadBytes = new List<byte>();
		private int frameBytesCount;

		public void sPortDataReceived(object sender, SerialDataReceivedEventArgs e) {
			if (this.PleasePause) {
				sPort.DiscardInBuffer();
				return;
			}
			// Text left unparsed by an earlier read is moved into InBytes first; if that still
			// falls short of a frame, the event returns without reading the port, and the bytes
			// stay in the port's buffer for a later event.
			if (InStr != "") {
				InBytes.AddRange(System.Text.Encoding.GetEncoding("Windows-1252").GetBytes(InStr));
				InStr = "";
				if (InBytes.Count < this.frameBytesCount) {
					return;
				}
			}

			// DateTime ticks are 100 ns units; the gap between event starts is later spread over
			// the received bytes to time each frame.
			thisThreadStartTicks = System.DateTime.Now.Ticks;
			if (lastThreadStartTicks >= 0) {
				this.timeSpanFromLastThread = thisThreadStartTicks - lastThreadStartTicks;
			} else {
				this.timeSpanFromLastThread = 0;
			}
			var sp = (SerialPort)sender;
			try {
				InStr = sp.ReadExisting();
				SeparateDataToChannels();
			} catch {
			}
			lastThreadStartTicks = this.thisThreadStartTicks;
		}

		public double unixTime() {
			return System.DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		}

		/// <summary>
		/// Reads up to 65 bytes and returns the full 65-byte buffer whatever the count read;
		/// unfilled bytes stay zero.
		/// </summary>
		public byte[] Read() {
			byte[] buf = new byte[64 + 1];
			this.sPort.Read(buf, 0, 65);
			return buf;
		}

		/// <summary>
		/// Polls every 2 ms for up to readTimeOutSeconds (2 s) until InStr is filled or a pause is
		/// requested, setting ReadTimedOut on expiry, then parses whatever is present.
		/// </summary>
		public void ReadWithinTimeout() {
			double startTime = unixTime();
			while (!this.PleasePause && this.InStr == "") {
				Thread.Sleep(2);
				if ((unixTime() - startTime) > readTimeOutSeconds) {
					this.ReadTimedOut = true;
					break;
				}
			}
			SeparateDataToChannels();
		}

		/**
		*************************************************************
		* @brief 发送命令功能和脉冲功能-发送数据
		*
		* @param Senddata 命令线程被分配的数据
		*
		* @return
		************************************************************
		*/
		public int WriteCmd(byte[] Senddata) {
			// Connect opens the port if needed; both buffers are cleared so that only input
			// arriving after this command gets parsed. Returns the byte count sent, or 0 on
			// failure.
			this.Connect();
			try {
				InStr = "";
				ReadTimedOut = false;
				sPort.DiscardInBuffer();
				sPort.DiscardOutBuffer();
				sPort.Write(Senddata, 0, Senddata.Length);

				return Senddata.Length;
			} catch {
				System.Console.WriteLine("Send error\n\r建议一: 请重新插拔USB串口, 检查是否被其他软件占用");
			}
			return 0;
		}

		public string str2HexStr(string s) {
			// Lower-case hex of each character code, unpadded: "A\n" becomes "41 a".
			return string.Join(" ", s.Select(c => Convert.ToInt32(c).ToString("x")));
		}

		private string bytes2HexStr(byte[] bytes) {
			return string.Join(" ", bytes.Select(x => x.ToString("X")));
		}

		private string byteList2HexStr(List<byte> bList) {
			return string.Join(" ", bList.Select(x => x.ToString("X")));
		}

		/// <summary>
		/// Extends shorter channel buffers by repeating their last value, and TimeList by linear
		/// extrapolation (times 100 and 120 add 140, a single time t adds t+1), until all match
		/// channel 0. Each invented timestamp is logged in WrongFrameHeadTimeList.
		/// </summary>
		private void fixDataCountDoNotMatch() {
			if (this.DataSeriesList[0].Count == this.TimeList.Count) {
				return;
			}
			for (int i=1; i<ymlCfg.ChannelList.Count; ++i) {
				int missingCount = this.DataSeriesList[0].Count - this.DataSeriesList[i].Count;
				for (int j = 0; j < missingCount; ++j) {
					this.DataSeriesList[i].Add(this.DataSeriesList[i].Get((this.DataSeriesList[i].Count - 1)));
				}
			}
			int missingTimeCount = this.DataSeriesList[0].Count - this.TimeList.Count;
			for (int j = 0; j < missingTimeCount; ++j) {
				if (this.TimeList.Count > 1) {
					this.TimeList.Add(this.TimeList.Get(this.TimeList.Count - 1) * 2 - this.TimeList.Get(this.TimeList.Count - 2));
				} else {
					this.TimeList.Add(this.TimeList.Get(this.TimeList.Count - 1) + 1);
				}
				this.WrongFrameHeadTimeList.Add(this.TimeList.Get(this.TimeList.Count - 1));
				while (this.WrongFrameHeadTimeList[0] < this.TimeList.Get(0)) {
					this.WrongFrameHeadTimeList.RemoveAt(0);
				}
			}
		}

		/// <summary>
		/// Returns false when parsing stopped on an error or pause, true otherwise, including when
		/// it only waits for more bytes.
		/// </summary>
		public bool SeparateDataToChannels() {
			InBytes.AddRange(System.Text.Encoding.GetEncoding("Windows-1252").GetBytes(InStr));
			InStr = "";
			if (InBytes.Count < this.frameBytesCount) {
				return true;
			}
			// Integer ticks per byte: 10000 ticks since the last event over 50 buffered bytes
			// gives 200.
			timeSpanEachByte = timeSpanFromLastThread / InBytes.Count;

			// The first frame found in each call is exempt from the wrong-head limit check below,
			// though its offset is still recorded at 432.
			bool isFirstOne = true;

			int readRoundWithinFunc = 0;
			while (InBytes.Count >= this.frameBytesCount) {
				// The returned index is just past the head, so it equals frameHeadBytes.Count when
				// the head sits at position 0.
				int iFrameHead = checkFrameHeadReturnIndexAfter();
				if (iFrameHead < 0) {
					// With no head in more than 200 bytes, parsing stops and the read/stop buttons
					// are reset on the UI thread.
					if (InBytes.Count > 200) {
						MessageBox.Show($"读了200个字节，还没发现帧首, 是不是帧首没设(正确)? 帧首: {byteList2HexStr(frameHeadBytes)}.\n" +
							$"InBytes.Count={InBytes.Count}\nInBytes[:200]={byteList2HexStr(InBytes.Take(200).ToList())}");
						this.Pause();
						Application.Current.Dispatcher.Invoke(() => {
							var winMain = (MainWindow)Application.Current.MainWindow;
							winMain.dataViewPage.btnReadSerial.IsEnabled = true;
							winMain.dataViewPage.btnStopSerial.IsEnabled = false;
						});
					}
					return false;
				} else {
					if (isFirstOne) {
						isFirstOne = false;
					} else if (iFrameHead != frameHeadBytes.Count && WrongFrameHeadTimeList.Count > ymlCfg.MaxFrameHeadWrongAllowed) {
						// 出现次数太多 弹窗提醒
						MessageBox.Show($"帧首位置不对。解析{ymlCfg.ChannelList.Count}条/通道数据后，" +
							$"下一个帧首, 没出现在第0位, 而是第{iFrameHead - frameHeadBytes.Count}个字节. " +
							$"这是第{WrongFrameHeadTimeList.Count}次发生帧首不对错误。是不是 通道/帧首/帧尾 没配置好? " +
							$"如果你想跳过少量错误, 不中断数据采集，请加大配置项: 帧首位置异常的最多允许次数.");
						this.Pause();
						Application.Current.Dispatcher.Invoke(() => {
							var winMain = (MainWindow)Application.Current.MainWindow;
							winMain.dataViewPage.btnReadSerial.IsEnabled = true;
							winMain.dataViewPage.btnStopSerial.IsEnabled = false;
						});
						return false;
					}
				}

				// Junk before the header can leave the rest of this frame still to come; wait for it.
				if (iFrameHead + this.payloadTotalBytes > InBytes.Count) {
					break;
				}
				// A FrameTail of 1 is one XOR byte, already counted in payloadTotalBytes.
				if (ymlCfg.FrameTail == 1) {
					if (!checkXorFrameTail(iFrameHead)) {
						Pause();
						return false;
					}
				}
				int numBytesToShiftNextChannel = 0;
				for (int i = 0; i < ymlCfg.ChannelList.Count; ++i) {
					var ch = ymlCfg.ChannelList[i];

					// Bytes are laid out little-endian in a 4-byte array, reversed for big-endian
					// channels: big-endian 01 02 becomes [02 01 00 00], read as 258 on a
					// little-endian machine.
					var t4ByteArray = new byte[4];
					for (int j = 0; j < ch.NumByte; ++j) {
						if (ch.BigEndian) {
							t4ByteArray[ch.NumByte - 1 - j] = InBytes[iFrameHead + numBytesToShiftNextChannel + j];
						} else {
							t4ByteArray[j] = InBytes[iFrameHead + numBytesToShiftNextChannel + j];
						}
					}

					long tXBytes = 0;
					// Signed values sign-extend from their width (big-endian FF FE gives -2); the
					// unsigned path reads all 4 bytes, the unused upper ones being zero.
					if (ch.HasSign) {
						if (ch.NumByte == 4) {
							tXBytes = BitConverter.ToInt32(t4ByteArray, 0);
						} else if (ch.NumByte == 2) {
							tXBytes = BitConverter.ToInt16(t4ByteArray, 0);
						} else if (ch.NumByte == 1) {
							tXBytes = (sbyte)t4ByteArray[0];
						} else {
							MessageBox.Show("有符号时，只支持1,2,4字节");
							return false;
						}
					} else {
						tXBytes = BitConverter.ToUInt32(t4ByteArray, 0);
					}

					// Scaled, shifted and truncated toward zero: raw 100, Scale 0.5, Shift 3 gives
					// 53.
					DataSeriesList[i].Add((long)(tXBytes * ch.Scale + ch.Shift));
					numBytesToShiftNextChannel += ch.NumByte;
				}
				// Every frame parsed during the first event is stamped 0 and sets the reference
				// tick. Later frames are placed after the previous event start by per-byte ticks ×
				// frames so far × frame size, then divided by 10 into microseconds: 200 × 2 × 11 =
				// 4400 ticks, or 440 µs.
				if (lastThreadStartTicks < 0) {
					this.firstPointTicks = thisThreadStartTicks;
					TimeList.Add(0);
				} else {
					TimeList.Add((lastThreadStartTicks + timeSpanEachByte * (readRoundWithinFunc + 1) * this.frameBytesCount - this.firstPointTicks) / 10);
					if (iFrameHead != frameHeadBytes.Count) {
						this.WrongFrameHeadTimeList.Add(TimeList.Get(TimeList.Count - 1));
						while (this.WrongFrameHeadTimeList[0] < TimeList.Get(0)) {
							this.WrongFrameHeadTimeList.RemoveAt(0);
						}
					}
				}
				// Drops the head, any junk before it, and the payload in one step.
				InBytes.RemoveRange(0, iFrameHead + this.payloadTotalBytes);

				this.readRoundWithinInterval += 1;
				readRoundWithinFunc += 1;
			}  // end of while

			// readRoundWithinInterval counts frames since the last redraw and tells
			// UpdatePolylines how many are new; Invoke blocks this thread until the UI has drawn.
			if (this.readRoundWithinInterval > 0 && (unixTime() - this.lastUiRefreshTime) * 1000 > ymlCfg.RefreshUIIntervalMs) {
				Application.Current.Dispatcher.Invoke(() => {
					var winMain = (MainWindow)Application.Current.MainWindow;
					winMain.dataViewPage.UpdatePolylines(this.readRoundWithinInterval);
				});
				lastUiRefreshTime = unixTime();
				this.readRoundWithinInterval = 0;
			}
			
			return true;
		} // end of SeparateDataToChannels()

		private void getFrameHeadBytes(string frameHeadStr) {
			// A blank head string leaves frameHeadBytes as it was.
			if (frameHeadStr.Trim() == "") {
				return;
			}
			frameHeadBytes.Clear();
			// Accepts comma- or space-separated hex, e.g. "AA,55" becomes [0xAA, 0x55].
			foreach (var h in frameHeadStr.Trim().Replace(",", " ").Replace("   ", " ").Replace("  ", " ").Split(' ')) {
				frameHeadBytes.Add(Convert.ToByte(h, 16));
			}
		}

		/// <summary>
		/// With an empty head, position 0 matches at once, so frames are taken back to back from
		/// the buffer start.
		/// </summary>
		private int checkFrameHeadReturnIndexAfter() {
			if (InBytes.Count < frameHeadBytes.Count) {
				return -1;
			}
			for (int i = 0; i < InBytes.Count - frameHeadBytes.Count; ++i) {
				bool isMatched = true;
				for (int j = 0; j < frameHeadBytes.Count; ++j) {
					if (InBytes[i + j] != frameHeadBytes[j]) {
						isMatched = false;
						break;
					}
				}
				if (isMatched) {
					return (i + frameHeadBytes.Count);
				}
			}
			return -1;
		}
		
		/// <summary>
		/// XORs the payload bytes after the head except the last and compares the result with that
		/// last byte: payload 01 02 03 with tail 00 passes, as 1^2^3 = 0.
		/// </summary>
		private bool checkXorFrameTail(int iFrameHead) {
			byte xor = 0;
			for (int j = iFrameHead; j < iFrameHead + payloadTotalBytes - 1; ++j) {
				xor = (byte)(xor ^ InBytes[j]);
			}
			if (xor == InBytes[iFrameHead + payloadTotalBytes -1]) {
				return true;
			}
			MessageBox.Show($"帧尾 XOR 检测失败: 帧尾{InBytes[iFrameHead + payloadTotalBytes - 1]} != XOR值 {xor}");
			return false;
		}
	}  // end of class SerialPortChat
}
