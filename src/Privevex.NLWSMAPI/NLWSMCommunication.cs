/*
 * Sends a framed security manager command through the injected communicator and returns the raw
 * reply, and can dump both frames as hex text. Each GetData call logs the request, blocks on the
 * device with a two-second timeout, then logs the reply. Logging is on only while the LogCPD
 * environment variable parses as true. The dumps overwrite Send.txt and Receive.txt beside the
 * assembly, so only the latest exchange is kept. Any failure while logging is traced and
 * swallowed, so it never changes what GetData returns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Syvonor.HCI;
using System.Text;
using System.Diagnostics;

namespace Privevex.NLWSMAPI
{
    /// <summary>
    /// Secure Manager communication, internal
    /// </summary>
    class NLWSMCommunication
    {
        ICommunicator _com;
        internal NLWSMCommunication(ICommunicator communicator)
        {
            _com = communicator;
        }

        internal byte[] GetData(byte[] data)
        {
            this.WriteSendBytes(data);
            // The reply comes back unchanged, four-byte header included; checking its status is
            // left to the mapper.
            byte[] retData = _com.SendSecurityManagerCommand(data, TimeSpan.FromSeconds(2));
            this.WriteReceiveBytes(retData);
            return retData;
        }

        void WriteSendBytes(byte[] b)
        {
            // The setting is re-read on every send and receive rather than cached.
            if (!LogSendReceive()) return;
            try
            {
                List<byte> bytes = new List<byte>(b);
                string msg = "Bytes total sent with header " + b.Length.ToString() + "\r\n";
                StringBuilder returnValue = new StringBuilder(2);
                returnValue = new StringBuilder(2);
                // The dump puts the two command-id bytes on one line, then the two length bytes
                // with their decoded value, then the payload eight bytes per line. Frames under
                // four bytes throw on these indexes and end in the catch.
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[0]) + " ";
                returnValue = new StringBuilder(2);
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[1]) + " Call ID\r\n";
                returnValue = new StringBuilder(2);
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[2]) + " ";
                returnValue = new StringBuilder(2);
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[3]) + " Size of arguments " + BytesToUInt16(b, 2) + "\r\n";
                bytes.RemoveRange(0, 4);
                int c = 0;
                foreach (byte by in bytes)
                {
                    returnValue = new StringBuilder(2);
                    msg = msg + returnValue.AppendFormat("0x{0:x2}", by) + " ";
                    c++;
                    if(c == 8)
                    {
                        c = 0;
                        msg += "\r\n";
                    }
                }
                if (File.Exists(AssemblyDirectory + "\\Send.txt")) File.Delete(AssemblyDirectory + "\\Send.txt");
                File.WriteAllText(AssemblyDirectory + "\\Send.txt", msg);
            }catch(Exception e)
            {
                Trace.WriteLine("NLWSMCommunication.WriteSendBytes: " + e);
            }
        }

        bool LogSendReceive()
        {
            string env = "LogCPD";
            try
            {
                if(Environment.GetEnvironmentVariable(env) != null)
                {
                    string value = Environment.GetEnvironmentVariable(env);
                    // Convert.ToBoolean parses true or false, ignoring case. Any other value
                    // throws FormatException, which the catch turns into logging off.
                    if (value != null) return Convert.ToBoolean(value);
                }
            }catch(Exception e)
            {
                Trace.WriteLine("NLWSMCommunication.LogSendReceive " + e);
            }
            return false;
        }

        static string BytesToUInt16(byte[] bytes, int index)
        {
            byte[] buff = new byte[2];
            Array.Copy(bytes, index, buff, 0, 2);
            // Reads the pair as a signed 16-bit value in host byte order, so 0xF2 0xFF prints as
            // -14 on a little-endian machine.
            return Convert.ToString(BitConverter.ToInt16(buff, 0));
        }

        void WriteReceiveBytes(byte[] b)
        {
            if (!LogSendReceive()) return;
            try
            {
                // A null reply makes this constructor throw, so nothing is written and only a
                // trace line is emitted.
                List<byte> bytes = new List<byte>(b);
                string msg = "Bytes total received with header " + b.Length.ToString() + "\r\n";
                StringBuilder returnValue = new StringBuilder(2);
                returnValue = new StringBuilder(2);
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[0]) + " ";
                returnValue = new StringBuilder(2);
                // Unlike the send dump, this appends the decoded command id right after "Call ID",
                // and the second pair is labelled as the result.
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[1]) + " Call ID" + BytesToUInt16(b, 0) + "\r\n";
                returnValue = new StringBuilder(2);
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[2]) + " ";
                returnValue = new StringBuilder(2);
                msg = msg + returnValue.AppendFormat("0x{0:x2}", b[3]) + " Result " + BytesToUInt16(b, 2) + "\r\n";
                bytes.RemoveRange(0, 4);
                int c = 0;
                foreach (byte by in bytes)
                {
                    returnValue = new StringBuilder(2);
                    msg = msg + returnValue.AppendFormat("0x{0:x2}", by) + " ";
                    c++;
                    if (c == 8)
                    {
                        c = 0;
                        msg += "\r\n";
                    }
                }
                if (File.Exists(AssemblyDirectory + "\\Receive.txt")) File.Delete(AssemblyDirectory + "\\Receive.txt");
                File.WriteAllText(AssemblyDirectory + "\\Receive.txt", msg);
            }
            catch(Exception e)
            {
                Trace.WriteLine("NLWSMCommunication.WriteReceiveBytes: " + e);
            }
        }

        string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                // CodeBase is a file URI. Taking its path and unescaping it turns sequences such
                // as %20 back into the characters of the real directory.
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

    }
}
