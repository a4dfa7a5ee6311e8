/*
 * Drives a firmware update over a WinUSB device, with every transfer sent through one
 * UsbCommander. StartUpdate runs the fixed sequence: enter update mode or check status, switch
 * banks and zero registers, write the firmware block, set the segment, protect pages, write the
 * image and select the final bank. Each step stops the sequence on its first failure. Register
 * reads leave their reply in the commander's shared ResponseBuffer, so each Parse call must
 * directly follow the read it belongs to. LoadPageTable fills a char-keyed page dictionary from
 * the known device maps. The same file also holds the delegate-based ICommand classes and the
 * INotifyPropertyChanged base used by the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using One_Click_Firmware_Upgrade.ViewModel;
using TextResources;

namespace UsbFirmware
{
    internal class FirmwareUpdater
    {
        /// <summary>
        /// These numbers are used both as the mode values that StartUpdate switches on and as the
        /// Address keys of ConfigTable.
        /// </summary>
        internal const int BootBlock = 0;
        internal const int DataBlockA = 160;
        internal const int DataBlockB = 161;
        internal const int DataBlockC = 163;
        internal const int ConfigBlockA = 167;
        internal const int ConfigBlockB = 168;
        internal const int KindOne = 1;
        internal const int KindThree = 3;
        internal const int KindFour = 4;
        internal const int KindFive = 5;
        internal const int KindEight = 8;
        internal const int KindNine = 9;
        internal const int KindEleven = 11;

        private readonly WinUSBNet.USBDevice _Device;

        /// <summary>
        /// Pairs of entries share one value string: ConfigBlockA/B, KindThree/Four, KindFive/Eight
        /// and KindNine/Eleven.
        /// </summary>
        internal static readonly List<ConfigEntry> ConfigTable = new()
        {
            new ConfigEntry{ Address=BootBlock, Value=StringTable.GetString97() },
            new ConfigEntry{ Address=DataBlockA, Value=StringTable.GetString98() },
            new ConfigEntry{ Address=DataBlockB, Value=StringTable.GetString99() },
            new ConfigEntry{ Address=DataBlockC, Value=StringTable.GetString100() },
            new ConfigEntry{ Address=ConfigBlockA, Value=StringTable.GetString101() },
            new ConfigEntry{ Address=ConfigBlockB, Value=StringTable.GetString101() },
            new ConfigEntry{ Address=KindOne, Value=StringTable.GetString102() },
            new ConfigEntry{ Address=KindThree, Value=StringTable.GetString103() },
            new ConfigEntry{ Address=KindFour, Value=StringTable.GetString103() },
            new ConfigEntry{ Address=KindFive, Value=StringTable.GetString104() },
            new ConfigEntry{ Address=KindEight, Value=StringTable.GetString104() },
            new ConfigEntry{ Address=KindNine, Value=StringTable.GetString105() },
            new ConfigEntry{ Address=KindEleven, Value=StringTable.GetString105() },
        };

        public WinUSBNet.USBDevice UsbDevice => _Device;
        /// <summary>
        /// Returns the live dictionary, so changes made by the caller and by LoadPageTable are
        /// visible to each other.
        /// </summary>
        public Dictionary<char, FirmwareLayout.FirmwareFileInfo> Pages() => _usbSnoSet;
        private readonly Dictionary<char, FirmwareLayout.FirmwareFileInfo> _usbSnoSet;
        private UsbCommander _use;

        public FirmwareUpdater(WinUSBNet.USBDevice device)
        {
            _Device = device;
            // The commander created here carries every USB request, and its ResponseBuffer holds
            // the reply to the most recent one.
            _use = new UsbCommander(UsbDevice);
            _usbSnoSet = new Dictionary<char, FirmwareLayout.FirmwareFileInfo>();
        }

        public string ReadDeviceName()
        {
            // The fallback string is returned only when the device-info request fails. A
            // successful reply is parsed as text.
            if (_use.ReadDeviceInfo())
            {
                return _use.ParseResponseText(_use.ResponseBuffer);
            }
            else
            {
                return StringTable.GetString95();
            }
        }

        /// <summary>
        /// Returns the value of register 35088, or the value of 35324 when the first one reads 0. A
        /// failed first read gives -1 and a failed second read gives -2. For example, if 35088
        /// reads 0 and 35324 reads 5, the result is 5.
        /// </summary>
        public int ReadStatus()
        {
            int value;
            if (_use.LastTransferBuffer(35088))
            {
                value = _use.ParseResponseLength(_use.ResponseBuffer);
            }
            else
            {
                return -1;
            }

            if (value == 0)
            {
                if (_use.LastTransferBuffer(35324))
                {
                    value = _use.ParseResponseLength(_use.ResponseBuffer);
                }
                else
                {
                    return -2;
                }
            }

            return value;
        }

        /// <summary>
        /// Searches ConfigTable for an entry whose address and value both match, stopping at the
        /// first hit. For example, 168 paired with the same string as 167 matches, because both
        /// entries hold the same value.
        /// </summary>
        public static bool MatchesConfigEntry(int address, string value)
        {
            bool bcorrect = false;
            for (int i = 0; i < ConfigTable.Count; i++)
            {
                if (address == ConfigTable[i].Address && value == ConfigTable[i].Value)
                {
                    bcorrect = true;
                    break;
                }
            }

            // Address 0 also accepts the string produced by decoding four 0xFF bytes as UTF-8,
            // even when no table entry matches.
            if ((bcorrect == false) && (address == 0))
            {
                byte[] nb = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
                var SD = System.Text.Encoding.UTF8.GetString(nb);
                if (value == SD)
                    bcorrect = true;
            }

            return bcorrect;
        }

        /// <summary>
        /// Sends data in packets of MaxPacketSize0 minus 5 bytes: a 4-byte header, with the 16-bit
        /// target address in bytes 2 and 3, and the checksum that SendDataBlock writes last. Clears
        /// the caller's data array when it finishes, but not when a send fails.
        /// </summary>
        private bool WriteBlock(int address, byte[] data, IProgress<int> progress)
        {
            int tempLen = data.Length;
            int index;
            int finishLen = 0;
            int MaxPacketSize0 = UsbDevice.Descriptor.MaxPacketSize0;
            int writeLen;
            // Five bytes per packet are overhead, so with MaxPacketSize0 = 64 each packet carries
            // 59 data bytes. A 100-byte block goes out as 59 bytes to address, then 41 bytes to
            // address+59.
            const int WRITE_ADDRESS_LEN = 5;

            int total_size = tempLen;
            // Empty data skips the loop, so total_size is never used as a divisor when it is zero.
            while (tempLen > 0)
            {
                index = address + finishLen;
                if (tempLen > (MaxPacketSize0 - WRITE_ADDRESS_LEN))
                {
                    writeLen = (MaxPacketSize0 - WRITE_ADDRESS_LEN);
                }
                else
                {
                    writeLen = tempLen;
                }

                byte[] WriteBytes = new byte[writeLen + WRITE_ADDRESS_LEN];
                // Byte 0 holds the full packet length, which is 64 for a full packet when
                // MaxPacketSize0 is 64. Byte 1 stays 0.
                WriteBytes[0] = (byte)(WRITE_ADDRESS_LEN + writeLen);
                WriteBytes[2] = (byte)(index >> 8 & 0xFF);
                WriteBytes[3] = (byte)(index & 0xFF);

                for (var i = 0; i < writeLen; i++)
                {
                    WriteBytes[4 + i] = data[i + finishLen];
                }

                if (!_use.SendDataBlock(WriteBytes))
                {
                    return false;
                }

                //記錄寫入完成資料, 更新索引值
                finishLen += writeLen;
                tempLen = tempLen - writeLen;

                //進度計算
                var downloadPercent = finishLen * 100 / total_size;
                progress.Report(downloadPercent);

                Array.Clear(WriteBytes);
            }//END WHILE
            Array.Clear(data);

            return true;
        }//END

        /// <summary>
        /// Polls register 34316 up to 10 times. A reply of 1 means success and 2 means failure,
        /// while any other value polls again. A failed read, or ten polls without a 1 or 2, returns
        /// false.
        /// </summary>
        private bool WaitForMoveComplete()
        {
            int RepCount = 0;
            do
            {
                if (!_use.LastTransferBuffer(34316))
                {
                    return false;
                }
                else
                {
                    int output = _use.ParseResponseLength(_use.ResponseBuffer);
                    if (output == 1)
                    {
                        return true;
                    }
                    else if (output == 2)
                    {
                        return false;
                    }
                }
                RepCount++;
            } while (RepCount < 10);

            return false;
        }

        /// <summary>
        /// Sends the image in packets of exactly MaxPacketSize0 bytes, each with a 24-bit byte
        /// offset from the start of the image, not from a device address. After every 256 bytes'
        /// worth of packets, and after the last packet, it reports progress and waits for the
        /// device to finish moving the data.
        /// </summary>
        private bool WriteImage(byte[] data, IProgress<int> progress)
        {
            int tempLen = data.Length;
            int index;
            int finishLen = 0;
            int MaxPacketSize0 = UsbDevice.Descriptor.MaxPacketSize0;
            int writeLen;
            int tempValue_high, tempValue_low;

            int total_size = tempLen;
            var packcount = 0;
            while (tempLen > 0)
            {
                packcount++;
                index = finishLen;

                // Unlike WriteBlock, no header bytes are taken from the payload. The header
                // travels as the two int arguments to WriteBuffer.
                if (tempLen > MaxPacketSize0)
                {
                    writeLen = MaxPacketSize0;
                }
                else
                {
                    writeLen = tempLen;
                }

                #region ComposeCurrentBuffer
                byte[] buffer = new byte[4];
                // The flag byte is 1 only on the packet that completes a 256-byte group. With
                // MaxPacketSize0 = 64, that is every 4th packet. If MaxPacketSize0 exceeds 256,
                // the quotient is 0 while packcount starts at 1, so the flag is never set and the
                // wait happens only after the final packet.
                if (packcount == (int)(0x100 / MaxPacketSize0))
                {
                    buffer[0] = 0x01;
                }
                else
                {
                    buffer[0] = 0x00;
                }
                buffer[1] = (byte)(index >> 16 & 0xFF);
                buffer[2] = (byte)(index >> 8 & 0xFF);
                buffer[3] = (byte)(index & 0xFF);

                // The high value packs the flag with offset bits 16–23, and the low value holds
                // offset bits 0–15. For the 4th 64-byte packet at offset 192, high = 0x0100 and
                // low = 0x00C0.
                tempValue_high = (buffer[0] << 8) | buffer[1];
                tempValue_low = (buffer[2] << 8) | buffer[3];
                Array.Clear(buffer);
                #endregion

                byte[] WriteBytes = new byte[writeLen];
                for (var i = 0; i < writeLen; i++)
                {
                    WriteBytes[i] = data[i + finishLen];
                }

                #region WriteCFWAndBuffer
                if (!_use.WriteBuffer(WriteBytes, tempValue_high, tempValue_low))
                {
                    return false;
                }
                #endregion

                finishLen += writeLen;
                tempLen = tempLen - writeLen;

                // Resetting packcount to 0 makes the next packet count as 1, which starts the next
                // group.
                if (packcount == (int)(0x100 / MaxPacketSize0) || tempLen == 0)
                {
                    packcount = 0;
                    var downloadPercent = finishLen * 100 / total_size;
                    progress.Report(downloadPercent);

                    if (!WaitForMoveComplete())
                    {
                        return false;
                    }
                }
            }
            Array.Clear(data);

            return true;
        }//END

        /// <summary>
        /// Only BootBlock, DataBlockB and DataBlockC pick a register here, and those are the only
        /// modes StartUpdate passes in. Any other mode would leave address at 0.
        /// </summary>
        private bool EnterUpdateMode(int mode)
        {
            int address = 0;
            switch (mode)
            {
                case BootBlock:
                    address = 2566;
                    break;
                case DataBlockB:
                    address = 3798;
                    break;
                case DataBlockC:
                    address = 4868;
                    break;
            }

            int value;
            bool ok = _use.LastTransferBuffer(address);
            if (ok == false)
                return false;
            value = _use.ParseResponseLength(_use.ResponseBuffer);

            // In boot mode, a reply of 73 switches to register 2676. That register's value, not
            // the first one, is the value that gets modified.
            if ((mode == BootBlock) && (value == 73))
            {
                address = 2676;
                ok = _use.LastTransferBuffer(address);
                if (ok == false)
                    return false;
                value = _use.ParseResponseLength(_use.ResponseBuffer);
            }

            // Setting bit 0 turns a read of 0x48 into 0x49.
            value |= 1;
            // The modified value itself is written back to the same register.
            ok = _use.SetAddressRange(address, value);
            if (ok == false)
                return false;

            // Boot mode clears register 35072. The two data modes clear 34816 instead.
            if (mode == BootBlock)
            {
                ok = _use.SetAddressRange(35072, 0);
            }
            else
            {
                ok = _use.SetAddressRange(34816, 0);
            }
            if (ok == false)
                return false;

            ok = _use.LastTransferBuffer(32904);
            if (ok == false)
                return false;
            value = _use.ParseResponseLength(_use.ResponseBuffer);
            // This read-modify-write clears only bit 7 of register 32904, so 0x85 becomes 0x05.
            value &= ~0x80;
            ok = _use.SetAddressRange(32904, value);
            if (ok == false)
                return false;

            return true;
        }

        /// <summary>
        /// Because the method is async void, the caller cannot await it. Completion and failure
        /// show up only through the view model fields and the dialogs. The awaits let the UI thread
        /// stay responsive during the delays and the two Task.Run transfers. On success, firmware
        /// and configData are cleared in place by WriteBlock and WriteImage.
        /// </summary>
        public async void StartUpdate(byte[] firmware, byte[] configData, int mode, MainViewModel viewModel, FirmwareLayout.MemoryRange imageInfo)
        {
            bool succeeded;
            int address;

            void ResetView()
            {
                viewModel.btnUpdateFWIsEnble = StringTable.GetString123();
                viewModel.isUpdating = false;
                viewModel.processBarVisibility = StringTable.GetString121();
                viewModel.txblDownloadPercentVisibility = StringTable.GetString121();
            }

            // Every failure path calls this and then returns, so the error dialog, the view reset
            // and the log line with the step's reason appear once per run.
            void Fail(string reason)
            {
                Dialogs.ShowError(StringTable.GetString206());
                ResetView();
                viewModel.textBoxContent = string.Concat(viewModel.textBoxContent, StringTable.GetString207(), reason, StringTable.GetString208());
            }

            switch (mode)
            {
                case BootBlock:
                case DataBlockB:
                case DataBlockC:
                    succeeded = EnterUpdateMode(mode);
                    break;
                case KindOne:
                case KindThree:
                case KindFour:
                case KindFive:
                case KindEight:
                case KindNine:
                case KindEleven:
                case DataBlockA:
                case ConfigBlockA:
                case ConfigBlockB:
                    // This is the commander's boolean ReadStatus, not this class's int-returning
                    // ReadStatus.
                    succeeded = _use.ReadStatus();
                    break;
                default:
                    succeeded = false;
                    break;
            }
            if (!succeeded)
            {
                Fail(StringTable.GetString184());
                return;
            }

            succeeded = _use.SelectBank(2);
            if (!succeeded)
            {
                Fail(StringTable.GetString185());
                return;
            }

            await Task.Delay(900);

            // Seven registers are zeroed one after another while bank 2 is selected. Each one has
            // its own failure message, so the log shows which write failed.
            succeeded = _use.SetAddressRange(32941, 0);
            if (!succeeded)
            {
                Fail(StringTable.GetString186());
                return;
            }
            succeeded = _use.SetAddressRange(32960, 0);
            if (!succeeded)
            {
                Fail(StringTable.GetString187());
                return;
            }
            succeeded = _use.SetAddressRange(32969, 0);
            if (!succeeded)
            {
                Fail(StringTable.GetString188());
                return;
            }
            succeeded = _use.SetAddressRange(32977, 0);
            if (!succeeded)
            {
                Fail(StringTable.GetString189());
                return;
            }
            succeeded = _use.SetAddressRange(32985, 0);
            if (!succeeded)
            {
                Fail(StringTable.GetString190());
                return;
            }
            succeeded = _use.SetAddressRange(32993, 0);
            if (!succeeded)
            {
                Fail(StringTable.GetString191());
                return;
            }
            succeeded = _use.SetAddressRange(33001, 0);
            if (!succeeded)
            {
                Fail(StringTable.GetString192());
                return;
            }
            succeeded = _use.SelectBank(0);
            if (!succeeded)
            {
                Fail(StringTable.GetString193());
                return;
            }

            await Task.Delay(500);

            viewModel.textBoxContent += StringTable.GetString194();
            // Progress is created on the UI thread, so reports from the Task.Run workers are
            // posted back to that thread before the view model is touched. The same instance
            // serves both the firmware and the image phases.
            var progress = new Progress<int>(value =>
            {
                viewModel.processBarValue = value;
                viewModel.txblDownloadPercent = $"{value}{StringTable.GetString183()}";
            });

            // KindFive and KindEight write the firmware block at 3872. Every other mode writes it
            // at 8192, and SetSegment later receives the same address.
            if (mode == KindFive || mode == KindEight)
            {
                address = 3872;
            }
            else
            {
                address = 8192;
            }

            // The lambda assigns the captured succeeded, so the check after the await sees the
            // worker's result.
            await Task.Run(() => succeeded = WriteBlock(address, firmware, progress));
            if (!succeeded)
            {
                Fail(StringTable.GetString195() + address.ToString(StringTable.GetString196()) + StringTable.GetString197());
                return;
            }

            succeeded = _use.SetSegment(address);
            if (!succeeded)
            {
                Fail(StringTable.GetString198() + address.ToString(StringTable.GetString196()) + StringTable.GetString199());
                return;
            }

            await Task.Delay(1000);

            // PageCount is passed as ProtectRegion's start and PageSize as its end.
            succeeded = ProtectRegion(imageInfo.PageCount, imageInfo.PageSize);
            if (!succeeded)
            {
                Fail(StringTable.GetString200());
                return;
            }

            await Task.Delay(500);

            viewModel.textBoxContent += StringTable.GetString201();
            // The image phase reuses the progress bar, which restarts from the first report of
            // WriteImage.
            await Task.Run(() => succeeded = WriteImage(configData, progress));
            if (!succeeded)
            {
                Fail(StringTable.GetString202());
                return;
            }

            succeeded = _use.SelectBank(1);
            if (!succeeded)
            {
                Fail(StringTable.GetString203());
                return;
            }

            ResetView();
            Dialogs.ShowInformation(StringTable.GetString204());
            viewModel.textBoxContent += StringTable.GetString205();
        }

        /// <summary>
        /// Sends a series of SetParameters commands for the range from start to end. Crossing 128
        /// adds (0x20, 0x1F), crossing 256 adds (0x20, 0x3F), and an end of 512 or more adds (0x20,
        /// 0x6F). The first failed command stops the series and returns false.
        /// </summary>
        private bool ProtectRegion(int start, int end)
        {
            bool ok;
            if ((start < 128) && (end >= 128))
            {
                ok = _use.SetParameters(0x20, 0x1F);
                if (ok == false)
                    return false;
            }
            if ((start < 256) && (end >= 256))
            {
                ok = _use.SetParameters(0x20, 0x3F);
                if (ok == false)
                    return false;
            }

            if (end >= 512)
            {
                ok = _use.SetParameters(0x20, 0x6F);
                if (ok == false)
                    return false;
            }

            // Exactly start 0 and end 512 is covered by one (0x60, 0x00) command instead of the
            // per-block loop.
            if ((start == 0) && (end == 512))
            {
                ok = _use.SetParameters(0x60, 0x00);
                if (ok == false)
                    return false;
            }
            else
            {
                // Walks blocks of 4 from the top down. For start = 8 and end = 20, i runs 4, 3, 2,
                // giving three commands. If end/4 is not above start/4, no command is sent.
                for (int i = (end / 4) - 1; i >= (start / 4); i--)
                {
                    ok = _use.SetParameters(0x20, (byte)i);
                    if (ok == false)
                        return false;
                }
            }
            return true;
        }//END

        /// <summary>
        /// Rebuilds the dictionary from scratch. For each known map it reads a 4-byte name, a key
        /// character and a number, then stores them under the key. It returns true even if every
        /// entry was skipped.
        /// </summary>
        public bool LoadPageTable()
        {
            bool ok;

            Pages().Clear();
            byte[] nb = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
            for (int i = 0; i < FirmwareLayout.KnownDeviceMaps.Count; i++)
            {
                ok = ReadText(FirmwareLayout.KnownDeviceMaps[i].AppStartAddress, out string stringValue);
                // A failed name read aborts the whole load and leaves only the entries gathered so
                // far. A failed key or number read skips just that map.
                if (ok == false)
                    return false;

                // A name equal to four decoded 0xFF bytes marks the entry as skipped.
                if (stringValue == System.Text.Encoding.UTF8.GetString(nb))
                { continue; }

                ok = ReadKey(FirmwareLayout.KnownDeviceMaps[i].AppEndAddress, out char charValue);
                if (ok == false)
                { continue; }

                // Any other key is stored as '0'. A later entry with the same key replaces the
                // earlier one.
                if (charValue != '0' && charValue != '1')
                { charValue = '0'; }

                ok = ReadNumber(FirmwareLayout.KnownDeviceMaps[i].BootStartAddress, out int intValue);
                if (ok == false)
                { continue; }

                FirmwareLayout.FirmwareFileInfo sNObject = new()
                {
                    PageSize = FirmwareLayout.KnownDeviceMaps[i].Kilobytes,
                    Name = stringValue,
                    Size = intValue,
                };
                // PageSize takes the map's Kilobytes, and Size takes the number parsed from the
                // device.
                Pages()[charValue] = sNObject;
            }
            return true;
        }

        private bool ReadText(int address, out string value)
        {
            // On a failed read, the caller receives this table string instead of device text.
            value = StringTable.GetString96();
            if (_use.ProgramPage(address, 4) == false)
            {
                return false;
            }
            // Decodes only the 4 requested bytes at the start of the reply.
            value = System.Text.Encoding.UTF8.GetString(_use.ResponseBuffer, 0, 4);
            return true;
        }

        private bool ReadNumber(int address, out int value)
        {
            value = 0;
            // Reads 5 bytes and hands the whole reply buffer to TryParseHeader. Value stays 0 if
            // the read fails.
            if (_use.ProgramPage(address, 5) == false)
            {
                return false;
            }
            if (FirmwareImage.TryParseHeader(_use.ResponseBuffer, out value) == false)
            {
                return false;
            }
            return true;
        }

        private bool ReadKey(int address, out char value)
        {
            value = '.';
            if (_use.ProgramPage(address, 3) == false)
            {
                return false;
            }
            // Convert.ToChar maps the byte to the character with the same code, so 0x31 becomes
            // '1'. On a failed read, value stays '.'.
            value = Convert.ToChar(_use.ResponseBuffer[0]);
            return true;
        }

        internal struct ConfigEntry
        {
            public int Address;
            public string Value;
        }//END_STRUCT

        internal enum DataStage
        {
            Primary = 1,
            Secondary = 2,
        }
    }
}

namespace One_Click_Firmware_Upgrade.ViewModel.Command
{
    /// <summary>
    /// Wraps a parameterless action. Without a predicate, CanExecute always returns true. The
    /// command parameter is ignored in both CanExecute and Execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            if (_canExecute == null)
            {
                return true;
            }
            return _canExecute();
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    public class RelayCommandParam<TParam> : ICommand where TParam : class
    {
        private readonly Action<TParam> _execute;
        private readonly Func<TParam, bool> _canExecute;

        public RelayCommandParam(Action<TParam> execute)
        {
            _execute = execute;
        }

        public RelayCommandParam(Action<TParam> execute, Func<TParam, bool> canExecute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            if (_canExecute == null)
            {
                return true;
            }
            // The `as` cast turns a parameter of the wrong type into null, and that null reaches
            // both delegates rather than throwing.
            return _canExecute(parameter as TParam);
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _execute(parameter as TParam);
        }
    }
}

namespace One_Click_Firmware_Upgrade.ViewModel.Base
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event for the given name. With no subscribers, the null-conditional call does
        /// nothing.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
