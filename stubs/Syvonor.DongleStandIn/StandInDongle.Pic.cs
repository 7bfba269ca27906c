// STAND-IN for the dongle's PIC as Syvonor.NoahLink's AirLinkProtocol talks to it (soft reset, NRF
// reboot, PIC / hardware / NRF versions, configuration, PIC flash reads of the serial number and
// electronic label, LEDs) and for the NRF firmware-update commands of Syvonor.Updater's
// BleControllerImpl (flash read, write and erase, properties, mark pending, reboot, confirm). A
// request is [opcode ...]; the answer is [opcode][01 ACK | 00 NACK][length][data...]. Dongle file
// keys used here: pic, nrf, hw, serial, model, fcc, ic, confirmed, and the stand-in's own leds,
// pending, previous, flash<area>.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Syvonor.DongleStandIn
{
    public partial class StandInDongle
    {
        private const byte Ack = 0x01;
        private const byte Nack = 0x00;

        /// <summary>
        /// Where the PIC keeps the serial-number record ([length][ASCII digits]) and the electronic
        /// label ([u16 format 1][u16 size], then [u16 length][ASCII] for model, FCC, IC).
        /// </summary>
        private const ushort SerialAddress = 0xF700;
        private const ushort LabelAddress = 0xF800;

        /// <summary>
        /// The PIC firmware name, 15 bytes zero-padded in the version answer.
        /// </summary>
        private const string PicFirmwareName = "AirLink2";

        /// <summary>
        /// NRF flash: areas of 1 MB erased in 4 KB pages; area 2 is the slot an update is written to,
        /// an MCUboot image whose header starts with the magic and has major.minor at bytes 20, 21.
        /// </summary>
        private const int FlashAreaSize = 0x100000;
        private const int FlashPageSize = 4096;
        private const byte UpdateSlotArea = 2;
        private static readonly byte[] ImageMagic = { 0x3D, 0xB8, 0xF3, 0x96 };

        private readonly Dictionary<byte, byte[]> _flash = new Dictionary<byte, byte[]>();
        private readonly HashSet<byte> _flashChanged = new HashSet<byte>();

        private byte[] PicAnswer(byte[] command)
        {
            byte opcode = command[0];
            switch (opcode)
            {
                case 0x70: // soft reset
                    ResetController();
                    return PicReply(opcode, Ack);

                case 0xF5: // NRF reboot
                case 0x59: // reboot, after an update
                    RebootIntoImage();
                    return PicReply(opcode, Ack);

                case 0xFF:
                {
                    var version = VersionKey("pic");
                    if (version == null)
                        return PicReply(opcode, Nack);
                    var name = new byte[15];
                    Encoding.ASCII.GetBytes(PicFirmwareName).CopyTo(name, 0);
                    return PicReply(opcode, Ack, Concat((byte)version.Major, (byte)version.Minor, name));
                }

                case 0xFE:
                    return byte.TryParse(_file["hw"], out byte hardware)
                        ? PicReply(opcode, Ack, new[] { hardware })
                        : PicReply(opcode, Nack);

                case 0xC3:
                {
                    var version = VersionKey("nrf");
                    return version == null
                        ? PicReply(opcode, Nack)
                        : PicReply(opcode, Ack, new[] { (byte)version.Major, (byte)version.Minor });
                }

                case 0x90: // configuration: where the serial number is
                    return PicReply(opcode, Ack, Concat(SerialAddress));

                case 0xA0:
                    return PicFlashRead(command);

                case 0x14:
                    return SetLeds(command);

                case 0x51:
                    return FlashRead(command);

                case 0x52:
                    return FlashWrite(command);

                case 0x53:
                    return FlashErase(command);

                case 0x54:
                    return Property(command);

                case 0x58: // mark the image in the update slot pending
                    if (ImageVersion() == null)
                        return PicReply(opcode, Nack);
                    _file["pending"] = "1";
                    SaveState();
                    return PicReply(opcode, Ack);

                case 0x5A: // confirm the running image
                    _file["confirmed"] = "1";
                    _file["previous"] = null;
                    SaveState();
                    return PicReply(opcode, Ack);

                default:
                    return PicReply(opcode, Nack);
            }
        }

        private static byte[] PicReply(byte opcode, byte status, byte[] data = null)
        {
            data = data ?? new byte[0];
            return Concat(opcode, status, (byte)data.Length, data);
        }

        /// <summary>
        /// Byte i of a request, 0 past its end (requests need not be padded).
        /// </summary>
        private static byte At(byte[] command, int i)
        {
            return i < command.Length ? command[i] : (byte)0;
        }

        /// <summary>
        /// [A0 05 addressLE16 length] or [A0 03 addressBE16 length].
        /// </summary>
        private byte[] PicFlashRead(byte[] command)
        {
            int address;
            switch (At(command, 1))
            {
                case 0x05:
                    address = At(command, 2) | At(command, 3) << 8;
                    break;
                case 0x03:
                    address = At(command, 2) << 8 | At(command, 3);
                    break;
                default:
                    return PicReply(command[0], Nack);
            }

            var flash = PicFlash();
            var data = Enumerable.Range(address, At(command, 4))
                .Select(a => a < flash.Length ? flash[a] : (byte)0xFF).ToArray();
            return PicReply(command[0], Ack, data);
        }

        /// <summary>
        /// The PIC's 64 KB flash as the file describes it; erased (0xFF) where a key is missing.
        /// </summary>
        private byte[] PicFlash()
        {
            var flash = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();

            string serial = _file["serial"];
            if (serial != null)
            {
                var digits = Encoding.ASCII.GetBytes(serial);
                flash[SerialAddress] = (byte)digits.Length;
                Array.Copy(digits, 0, flash, SerialAddress + 1, Math.Min(digits.Length, 0xFF));
            }

            var labels = new[] { _file["model"], _file["fcc"], _file["ic"] };
            if (labels.Any(label => label != null))
            {
                var entries = labels.SelectMany(label =>
                {
                    var text = Encoding.ASCII.GetBytes(label ?? "");
                    return Concat((ushort)text.Length, text);
                }).ToArray();
                Concat((ushort)1, (ushort)entries.Length, entries).CopyTo(flash, LabelAddress);
            }

            return flash;
        }

        /// <summary>
        /// [14 03 03 pattern side] (side 2 left, 0 right) or [14 03 01 left right]; the patterns
        /// shown are kept in the file as leds=left,right.
        /// </summary>
        private byte[] SetLeds(byte[] command)
        {
            var leds = (_file["leds"] ?? "0,0").Split(',');
            switch (At(command, 2))
            {
                case 0x03 when At(command, 4) == 2:
                    leds[0] = At(command, 3).ToString();
                    break;
                case 0x03 when At(command, 4) == 0:
                    leds[1] = At(command, 3).ToString();
                    break;
                case 0x01:
                    leds = new[] { At(command, 3).ToString(), At(command, 4).ToString() };
                    break;
                default:
                    return PicReply(command[0], Nack);
            }

            _file["leds"] = string.Join(",", leds);
            SaveState();
            return PicReply(command[0], Ack);
        }

        /// <summary>
        /// [51 06 area count addressLE32]
        /// </summary>
        private byte[] FlashRead(byte[] command)
        {
            uint address = Le32(Pad(command, 8), 4);
            int count = At(command, 3);
            if (address + count > FlashAreaSize)
                return PicReply(command[0], Nack);

            var data = new byte[count];
            Array.Copy(FlashArea(At(command, 2)), address, data, 0, count);
            return PicReply(command[0], Ack, data);
        }

        /// <summary>
        /// [52 5+n area addressLE32 data(n)]: flash bits are only cleared by a write (set by erase).
        /// </summary>
        private byte[] FlashWrite(byte[] command)
        {
            int count = At(command, 1) - 5;
            uint address = Le32(Pad(command, 7), 3);
            if (count < 0 || command.Length < 7 + count || address + count > FlashAreaSize)
                return PicReply(command[0], Nack);

            byte area = command[2];
            var flash = FlashArea(area);
            for (int i = 0; i < count; i++)
                flash[address + i] &= command[7 + i];
            _flashChanged.Add(area);
            return PicReply(command[0], Ack);
        }

        /// <summary>
        /// [53 09 area addressLE32 sizeLE32]: erases the 4 KB pages the range touches.
        /// </summary>
        private byte[] FlashErase(byte[] command)
        {
            var padded = Pad(command, 11);
            long start = Le32(padded, 3) / FlashPageSize * FlashPageSize;
            long end = ((long)Le32(padded, 3) + Le32(padded, 7) + FlashPageSize - 1) / FlashPageSize * FlashPageSize;
            if (end > FlashAreaSize)
                return PicReply(command[0], Nack);

            byte area = padded[2];
            var flash = FlashArea(area);
            for (long a = start; a < end; a++)
                flash[a] = 0xFF;
            _flashChanged.Add(area);
            return PicReply(command[0], Ack);
        }

        /// <summary>
        /// [54 length "name" 00]: the value comes back as ASCII; setting properties is refused.
        /// </summary>
        private byte[] Property(byte[] command)
        {
            var name = new string(command.Skip(2).Take(At(command, 1)).TakeWhile(b => b != 0).Select(b => (char)b).ToArray());
            string value;
            switch (name)
            {
                case "img/0/confirmed":
                    value = _file["confirmed"] ?? "1";
                    break;
                case "img/0/version":
                    value = _file["nrf"];
                    break;
                case "img/1/version":
                    // After a swap the slot holds the image that was running before.
                    value = _file["previous"] ?? ImageVersion()?.ToString(2) ?? "";
                    break;
                default:
                    value = null;
                    break;
            }

            return value == null
                ? PicReply(command[0], Nack)
                : PicReply(command[0], Ack, Encoding.ASCII.GetBytes(value));
        }

        /// <summary>
        /// The NRF restarts (its bootloader runs). A pending image is swapped in: PIC and NRF report its version and it
        /// runs unconfirmed. An unconfirmed image is swapped back to the previous one.
        /// </summary>
        private void RebootIntoImage()
        {
            if (_file["pending"] == "1" && ImageVersion() != null)
            {
                string image = ImageVersion().ToString(2);
                _file["previous"] = _file["nrf"];
                _file["pic"] = image;
                _file["nrf"] = image;
                _file["confirmed"] = "0";
            }
            else if (_file["confirmed"] == "0" && _file["previous"] != null)
            {
                _file["pic"] = _file["previous"];
                _file["nrf"] = _file["previous"];
                _file["confirmed"] = "1";
                _file["previous"] = null;
            }

            _file["pending"] = null;
            SaveState();
            ResetController();
        }

        /// <summary>
        /// major.minor of the image in the update slot, or null when the slot holds none.
        /// </summary>
        private Version ImageVersion()
        {
            var slot = FlashArea(UpdateSlotArea);
            return slot.Take(4).SequenceEqual(ImageMagic) ? new Version(slot[20], slot[21]) : null;
        }

        private static byte[] Pad(byte[] command, int length)
        {
            return command.Length >= length ? command : command.Concat(new byte[length - command.Length]).ToArray();
        }

        /// <summary>
        /// An area's content, loaded from the file key flash&lt;area&gt; (base64, erased bytes
        /// trimmed from the end) on first use after opening.
        /// </summary>
        private byte[] FlashArea(byte area)
        {
            if (!_flash.TryGetValue(area, out var flash))
            {
                flash = Enumerable.Repeat((byte)0xFF, FlashAreaSize).ToArray();
                string saved = _file["flash" + area];
                if (saved != null)
                    Convert.FromBase64String(saved).CopyTo(flash, 0);
                _flash[area] = flash;
            }

            return flash;
        }

        private void LoadFlash()
        {
            _flash.Clear();
            _flashChanged.Clear();
        }

        /// <summary>
        /// Writes changed flash areas and keys back to the dongle's file.
        /// </summary>
        private void SaveState()
        {
            foreach (byte area in _flashChanged)
            {
                var flash = _flash[area];
                int used = flash.Length;
                while (used > 0 && flash[used - 1] == 0xFF)
                    used--;
                _file["flash" + area] = used == 0 ? null : Convert.ToBase64String(flash, 0, used);
            }

            _flashChanged.Clear();
            try
            {
                _file.Save();
            }
            catch (IOException)
            {
                // The dongle's file is gone (unplugged).
            }
        }
    }
}
