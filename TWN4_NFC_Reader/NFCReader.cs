/*
 * Drives an NFC reader through a USB virtual serial port, sending each command as a line of
 * hexadecimal text. A connect method finds the COM port, either from the registry or from a given
 * number, and opens it into the static TWNPort. Every later call goes through DoTXRX, which writes
 * one hex-encoded command and parses the reply line back into bytes. TWN4_SearchTAG should run
 * before block reads or writes, because it stores the tag type and IC reference byte in static
 * fields, and on ISO 15693 tags that byte chooses the command byte. A reply counts as success only
 * when its leading bytes match an expected prefix; failures come back as null, false, -1 or the
 * fail flag.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Globalization;
using Microsoft.Win32;

namespace TWN4_NFC_Reader
{
    public class NFCReader
    {

        /// <summary>
        /// Bit flags, so LED_ALLLEDS is 0x07. Each value is cast to a byte and written into index 2
        /// of an LED command.
        /// </summary>
        private enum LED_TYPE {LED_RED = 0x01,LED_GREEN = 0x02, LED_YELLOW = 0x04, LED_ALLLEDS = LED_RED+LED_GREEN+LED_YELLOW };
        /// <summary>
        /// Compared with the third byte of the search reply in TWN4_SearchTAG to recognise the tag
        /// family.
        /// </summary>
        private const byte TAG_ISO_15693 = 0x82;
        private const byte TAG_ISO_14443 = 0x80;


        /// <summary>
        /// Static, so it is shared by every NFCReader instance. TWN4_SearchTAG sets it to 1 or 2,
        /// and it keeps its previous value when a search matches neither.
        /// </summary>
        private static ushort nTagType = 0;
        /// <summary>
        /// Last byte of the ISO 15693 UID reply. 0x5e selects the alternate read/write command
        /// byte; 0, 0x5a and 0xff all fall through to the default one.
        /// </summary>
        private static ushort nICReference =0;
        private bool IsConnected{get;set;}
        /// <summary>
        /// One port shared by all instances; each connect closes and replaces it.
        /// </summary>
        private static SerialPort TWNPort;


        /// <summary>
        /// Auto-detects the port with GetTWNPortName(0). Returns 0 on success, and -1 when no port
        /// is found or when opening or an LED command throws.
        /// </summary>
        public int TWN4_USBconnect()
        {
            
            string PortName = GetTWNPortName(0);

            try
            {
                if (TWNPort == null)    
                {
                    TWNPort = new SerialPort();
                    // The new SerialPort is already stored before this check, so a failed lookup
                    // leaves an unopened port in TWNPort.
                    if (PortName == "") return -1;
                    Thread.Sleep(100);
                    ConnectTWN4(PortName, TWNPort);
                }
                else
                {
                 
                    // Closing first releases the COM port before a new SerialPort tries to open
                    // the same name.
                    if (TWNPort.IsOpen) TWNPort.Close(); 
                    TWNPort = new SerialPort();
                    if (PortName== "") return -1;
                    Thread.Sleep(100);
                    ConnectTWN4(PortName, TWNPort);
                }

                // These LED commands are real round trips through DoTXRX, so a reader that does
                // not answer makes them throw, and the catch turns that into -1.
                LEDOff(LED_TYPE.LED_RED);
                LEDOff(LED_TYPE.LED_GREEN);
                LEDOn(LED_TYPE.LED_GREEN, false);
                return 0;
            }
            
            catch(Exception)
            {
                TWNPort.Close();
                return -1;
            }

        }

        /// <summary>
        /// Same sequence as TWN4_USBconnect, but nPortNo 0 means auto-detect, 1 to 256 becomes
        /// "COM" plus the number, and any other value returns -1.
        /// </summary>
        public int TWN4_USBconnectPortNo(int nPortNo)
        {

            string PortName = GetTWNPortName(nPortNo);

            try
            {
                if (TWNPort == null)
                {
                    TWNPort = new SerialPort();
                    if (PortName == "") return -1;
                    Thread.Sleep(100);
                    ConnectTWN4(PortName, TWNPort);
                }
                else
                {

                    if (TWNPort.IsOpen) TWNPort.Close();
                    TWNPort = new SerialPort();
                    if (PortName == "") return -1;
                    Thread.Sleep(100);
                    ConnectTWN4(PortName, TWNPort);
                }

                LEDOff(LED_TYPE.LED_RED);
                LEDOff(LED_TYPE.LED_GREEN);
                LEDOn(LED_TYPE.LED_GREEN, false);
                return 0;
            }

            catch (Exception)
            {
                TWNPort.Close();
                return -1;
            }

        }

        /// <summary>
        /// Does nothing if no port was ever opened. Only the red LED is switched off before
        /// closing.
        /// </summary>
        public void TWN4_USBDisconnect()
        {

            if (TWNPort != null && TWNPort.IsOpen)
            {
                LEDOff(LED_TYPE.LED_RED);  
                TWNPort.Close();
            }

        }

        /// <summary>
        /// Sends 0D 01 and strips the 00 01 success prefix. For example, the reply line
        /// "0001AABBCC" yields {AA, BB, CC}; any other prefix yields null.
        /// </summary>
        public byte[] TWN4_GetUID()
        {
          byte[] CMD = {0x0D  ,0x01};
          byte[] ExpectedRES = { 0x00, 0x01};
            
          byte[] Result = DoTXRX(CMD);
            
            if (!CompareArraysSegments(ExpectedRES, 0, Result, 0, 2))
            {
                return null;
            }

             return GetSegmentFromByteArray(Result, 2, Result.Length -2);
      }

      /// <summary>
      /// TagType 1 takes the ISO 15693 path and 2 the ISO 14443 path; any other value sets fail and
      /// returns null. The red LED is switched off only on the success path.
      /// </summary>
      public byte[] TWN4_ReadSingleBlock(ushort BlockNr ,ushort TagType,ref bool fail)
      {
          byte[] bRES = null;
          LEDOn(LED_TYPE.LED_RED, false);   
          if(TagType ==1)//15693
          {
              byte[] CMD = { 0x0D };
              byte[] CMD_READ = { 0x05 };
              byte[] CMD_READ_NXP = { 0x06 };
              // Chooses the read command byte from the nICReference value that the last
              // TWN4_SearchTAG stored.
              if (nICReference == 0x5a)
              {
                  CMD = AddByteArray(CMD, CMD_READ);
              }
              else if(nICReference==0x5e)
              {
                  CMD = AddByteArray(CMD, CMD_READ_NXP);
              }
              else
              {
                 CMD = AddByteArray(CMD, CMD_READ);
              }
                // BitConverter uses the host byte order, so on a little-endian machine block 3
                // becomes 03 00.
                CMD = AddByteArray(CMD, BitConverter.GetBytes(BlockNr));

                // Copies the command into a one-byte-longer array and ends it with 0xff. With the
                // default reference byte, block 3 gives 0D 05 03 00 FF.
                byte[]CMD1 = new byte[CMD.Length + 1];

                for (int x = 0; x < CMD.Length; x++)
                {
                CMD1[x] = CMD[x];
                }
                CMD1[CMD.Length] = 0xff;
                
                byte[] ExpectedRES = { 0x00, 0x01 }; //bareTWN response
                byte[] Result = DoTXRX(CMD1);
                if(!CompareArraysSegments(ExpectedRES, 0, Result, 0, 2))
                {
                    fail=true;
                    return null;
                }
                // Skips three bytes, the two-byte prefix and one more, so the rest is returned as
                // block data.
                bRES = GetSegmentFromByteArray(Result, 3, Result.Length - 3);
          }

          else if(TagType ==2)//14443
          {
              byte[] CMD = { 0x20, 0x00 };
              // Blocks above 255 are addressed in sector 1 as BlockNr - 256; for example, 300
              // becomes sector 1, block 44. From 512 upward the result still exceeds a byte, so
              // Convert.ToByte throws an OverflowException that is not caught here.
              if (BlockNr > 0xff)
              {
                  BlockNr = (ushort)(BlockNr - 256);
                  // The sector is selected before every read, so each call sets it again no matter
                  // which sector an earlier call used.
                  if (!TWN4_SelectSector(1, TagType))//sector 1
                  {
                      fail = true;
                      return null;
                  }
              }
              else
              {
                  if (!TWN4_SelectSector(0, TagType))//sector 0
                  {
                      fail = true;
                      return null;
                  }
              }
              byte BlockNrshrt = Convert.ToByte(BlockNr);
              byte[] BlockNrByte = { BlockNrshrt };
              CMD = AddByteArray(CMD, BlockNrByte);
              byte[] ExpectedRES = { 0x00, 0x01 }; //bareTWN response
              byte[] Result = DoTXRX(CMD);
              if (!CompareArraysSegments(ExpectedRES, 0, Result, 0, 2))
              {
                  fail = true;
                  return null;
              }
              // Unlike the 15693 path, only the two-byte prefix is removed here.
              bRES = GetSegmentFromByteArray(Result, 2, Result.Length -2);
          }
          

          else
          {
              fail = true;
              return null;
          }

          LEDOff(LED_TYPE.LED_RED);
          fail = false;
          return bRES;
      }

      /// <summary>
      /// Succeeds only for TagType 2 with a 00 01 reply prefix. Sector values above 255 make
      /// Convert.ToByte throw.
      /// </summary>
      public bool TWN4_SelectSector(ushort Sector,ushort TagType)
      {
          if (TagType == 2)
          {
              byte[] CMD = { 0x20, 0x07 };
              byte bSec = Convert.ToByte(Sector);
              byte[] bSector = { bSec };
              CMD = AddByteArray(CMD, bSector);
              byte[] ExpectedRES = { 0x00, 0x01 }; //bareTWN response
              byte[] Result = DoTXRX(CMD);
              if (!CompareArraysSegments(ExpectedRES, 0, Result, 0, 2))
              {
                  return false;
              }
          }
          else return false;
          return true;
      }

      /// <summary>
      /// Mirrors TWN4_ReadSingleBlock but appends Data to the command. Returns true only when the
      /// reply starts with 00 01.
      /// </summary>
      public bool TWN4_WriteSingleBlock(ushort BlockNr, ushort TagType,byte[] Data)
      {
          LEDOn(LED_TYPE.LED_RED, false);  
          if(TagType ==1)//15693
          {
              byte[] CMD = { 0x0D };
              byte[] CMD_WRITE = { 0x07 };
              byte[] CMD_WRITE_NXP = { 0x08 };
              if (nICReference == 0x5a)
              {
                  CMD = AddByteArray(CMD, CMD_WRITE);
              }
              else if (nICReference == 0x5e)
              {
                  CMD = AddByteArray(CMD, CMD_WRITE_NXP);
              }
              else
              {
                  CMD = AddByteArray(CMD, CMD_WRITE);
              }
              
              CMD = AddByteArray(CMD, BitConverter.GetBytes(BlockNr));

              byte[]CMD1 = new byte[CMD.Length + 1]; // shift array items

              for (int x = 0; x < CMD.Length; x++)
              {
                  CMD1[x] = CMD[x];
              }
              // After the block number comes 0x04 and then the data. For block 3 with the default
              // reference byte and four data bytes, this gives 0D 07 03 00 04 d0 d1 d2 d3.
              CMD1[CMD.Length] = 0x04;
              CMD1 = AddByteArray(CMD1, Data);
              byte[] ExpectedRES = { 0x00, 0x01 }; //bareTWN response
              byte[] Result = DoTXRX(CMD1);
              if(!CompareArraysSegments(ExpectedRES, 0, Result, 0, 2))return false;
          }

          else if(TagType ==2)//14443
          {
              byte[] CMD = { 0x20, 0x01 };
              if (BlockNr > 0xff)
              {
                  // Same sector split as in the read: blocks 256 to 511 go to sector 1 with 256
                  // subtracted.
                  BlockNr = (ushort)(BlockNr - 256);
                  if (!TWN4_SelectSector(1, TagType))//sector 1
                  {
                      return false;
                  }
              }

              else
              {
                  if (!TWN4_SelectSector(0, TagType))//sector 0
                  {
                      return false;
                  }
              }
              byte BlockNrshrt = Convert.ToByte(BlockNr);
              byte[] BlockNrByte = { BlockNrshrt };
              CMD = AddByteArray(CMD, BlockNrByte);
              // Data is appended unchanged, so its length decides how many bytes go after the
              // block number.
              CMD = AddByteArray(CMD, Data);
              byte[] ExpectedRES = { 0x00, 0x01 };//bareTWN response
              byte[] Result = DoTXRX(CMD);
              if (!CompareArraysSegments(ExpectedRES, 0, Result, 0, 2))
              {
                  return false;
              }
          }
          else
          {
              return false;
          }
     
          LEDOff(LED_TYPE.LED_RED);
          return true;

      }

      
      
        /// <summary>
        /// Sends a fixed 10-byte configuration and treats a first reply byte of 00 as success.
        /// TWN4_SearchTAG calls it before every search.
        /// </summary>
        private bool SetTagTypeNFC()
        {
            byte[] CMD = { 0x05 ,0x02 ,0x00 ,0x00 ,0x00,0x00,0x07 ,0x00 ,0x00,0x00 };
            byte[] ExpectedRES ={ 0x00}; //bareTWN response

            byte[] Result = DoTXRX(CMD);
            if(!CompareArraysSegments(ExpectedRES, 0, Result, 0, 1))return false;
            return true;
        }

      /// <summary>
      /// Returns the raw search reply, or for ISO 15693 the UID reply. If the search prefix
      /// mismatches, it returns the bytes 00 01 with fail set. If the configuration fails, it
      /// returns {00}. If the third byte matches neither tag constant, fail is left as the caller
      /// passed it and TagType gets the previous stored value.
      /// </summary>
      public byte[] TWN4_SearchTAG(ref ushort TagType, ref ushort ICref,ref bool fail)
      {
          byte[] CMD = { 0x05,0x00,0x10 };
          byte[] CMD_UID15693 = { 0x0D, 0x01 }; 
          byte[] ExpectedRES = { 0x00,0x01 };
          byte[] Res15693 = { TAG_ISO_15693 };
          byte[] Res14443 = { TAG_ISO_14443 };
          byte[] Result1 = { 00 }; 
          LEDOn(LED_TYPE.LED_RED, false);
          if(SetTagTypeNFC())
          {
              Result1 = DoTXRX(CMD); 
              if(!CompareArraysSegments(ExpectedRES, 0, Result1, 0, 2))
              {
                  LEDOff(LED_TYPE.LED_RED);
                  fail = true;
                  return ExpectedRES;
              }
              // Looks at the third byte of the search reply, right after the 00 01 prefix.
              if(CompareArraysSegments(Res15693, 0, Result1, 2, 1))
              {
                  nTagType = 0x01;
                  // Result1 is overwritten here, so for ISO 15693 the caller gets this UID reply
                  // rather than the search reply.
                  Result1 = DoTXRX(CMD_UID15693); //uid+type
                  if (CompareArraysSegments(ExpectedRES, 0, Result1, 0, 2))
                  {
                      // Only the final reply byte decides the reference. Any value other than 0x5e
                      // or 0x5a is stored as 0xff, which later selects the default command bytes.
                      if (Result1[Result1.Length-1] == 0x5e)
                      {
                         nICReference = 0x5e;
                      }
                      else if (Result1[Result1.Length -1] == 0x5a)
                      {
                          nICReference = 0x5a;
                      }
                      else nICReference = 0xff;
                      fail = false;
                  }
                  else fail = true;
              }

              else if(CompareArraysSegments(Res14443, 0, Result1, 2, 1))
              {
                  nTagType = 0x02;
                  fail = false;
              }  
          }

          else
          {
              // Blink is requested here, but the red LED is switched off again just below on every
              // path.
              LEDOn(LED_TYPE.LED_RED, true); 
              fail = true;
          }
          LEDOff(LED_TYPE.LED_RED);
          // The ref outputs are copied from the static fields, so they reflect the latest search
          // across all instances.
          TagType = nTagType;
          ICref = nICReference;
          return Result1;
      }

        /// <summary>
        /// Three round trips: a first five-byte command, then either the solid or the blink
        /// command, each carrying the LED mask at index 2.
        /// </summary>
        private void LEDOn(LED_TYPE LED, bool Blink)
        {

            byte[] CMD = { 0x04 ,0x00,0x00,0x00,0x00};
            byte[] CMD_Solid = { 0x04 ,0x02,0x00};
            byte[] CMD_Blink = { 0x04,0x05,0x00,0x64,0x00,0x64,0x00 }; 
            CMD[2] = (byte) LED;
            CMD_Solid[2] = (byte) LED;
            CMD_Blink[2] = (byte) LED;
            DoTXRX(CMD);
            if (Blink)
            {
                DoTXRX(CMD_Blink);
            }
            else
            {
                DoTXRX(CMD_Solid);
            }
        }

        /// <summary>
        /// Clears the LEDs named by the mask, for example 0x07 for all three.
        /// </summary>
        private void LEDOff(LED_TYPE LED)
        {
            
            byte[] CMD = { 0x04, 0x03, 0x00 };
            CMD[2] = (byte)LED;
                            
            DoTXRX(CMD);
        }



        #region TWN4-PROT

        /// <summary>
        /// Returns "" when the HKLM key is missing, when the value is missing or empty, or when the
        /// value is not of String kind.
        /// </summary>
        private string RegHKLMQuerySZ(string SubKey, string ValueName)
        {
            string ValueData;

            RegistryKey hkeyHKLM = Registry.LocalMachine.OpenSubKey(SubKey);
            if (hkeyHKLM == null) return "";

            if (hkeyHKLM.GetValue(ValueName) != null) ValueData = hkeyHKLM.GetValue(ValueName).ToString();
            else return "";
            if (ValueData == "") return "";

            if (hkeyHKLM.GetValueKind(ValueName) != RegistryValueKind.String) ValueData = "";

            hkeyHKLM.Close();

            return ValueData;
        }

        /// <summary>
        /// Reads the values named "0", "1", "2" and onward under Services\&lt;Driver&gt;\Enum until
        /// one is missing. It returns the first device whose uppercased prefix equals DevicePath,
        /// so DevicePath must be uppercase to match.
        /// </summary>
        private string FindUSBDevice(string Driver, string DevicePath)
        {
            int Cnt = 0;
            while (true)
            {
                string SubKey = "SYSTEM\\CurrentControlSet\\Services\\" + Driver + "\\Enum";
                string Device = RegHKLMQuerySZ(SubKey, Cnt.ToString());
                Cnt += 1;
                if (Device == "") return "";
                // The prefix is exactly as long as DevicePath, so only the start of the device
                // string is compared.
                string ShortDevice = Device.Substring(0, DevicePath.Length).ToUpper();
                if (ShortDevice == DevicePath) return Device;
            }
        }

        /// <summary>
        /// Turns a PortName such as "COM7" into 7 by dropping the first three characters. Names
        /// shorter than four characters, or numbers outside 1 to 256, give 0.
        /// </summary>
        private int GetCOMPortNr(string Device)
        {
            string SubKey = "SYSTEM\\CurrentControlSet\\Enum\\" + Device + "\\Device Parameters";
            string PortName = RegHKLMQuerySZ(SubKey, "PortName");
            if (PortName == "") return 0;
            if (PortName.Length < 4) return 0;
            // A non-numeric suffix makes Convert.ToUInt16 throw rather than return 0.
            UInt16 PortNr = Convert.ToUInt16(PortName.Substring(3));
            if (PortNr<1||PortNr>256) return 0;
            return PortNr; 
        }

        private string GetCOMPortString(int PortNr)
        {
            
            // 0, which GetCOMPortNr uses for "not found", ends up as "" here.
            if (PortNr < 1||PortNr>256 ) return "";
            return "COM" + PortNr.ToString();
        }

        /// <summary>
        /// Returns a "COMn" name or "". Zero searches the registry for the reader; any other number
        /// is only range-checked.
        /// </summary>
        private string GetTWNPortName (int PortNr)
        {
            string PortName;

            if (PortNr == 0)
            {

                // The device path is matched as a prefix against the entries listed for the usbser
                // driver.
                string TWN4Device = FindUSBDevice("usbser", "USB\\VID_09D8&PID_0420\\");
                if (TWN4Device == "") return "";

                PortName = GetCOMPortString(GetCOMPortNr(TWN4Device));
                if (PortName == "") return "";
            }
            else
            {
                PortName = GetCOMPortString(PortNr);
                if (PortName == "") return "";
            }
            return PortName;
        }

        /// <summary>
        /// Opens at 115200 baud, 8N1, with 2-second timeouts. NewLine "\r" makes WriteLine end each
        /// command with a carriage return and ReadLine stop at one.
        /// </summary>
        private void ConnectTWN4(string PortName, SerialPort Port)
        {

            Port.PortName = PortName;
            Port.BaudRate = 115200;
            Port.DataBits = 8;
            Port.StopBits = StopBits.One;
            Port.Parity = Parity.None;
            Port.ReadTimeout = 2000;
            Port.WriteTimeout = 2000;
            Port.NewLine = "\r";
            Port.Disposed += delegate { Port = null; };
            if (!Port.IsOpen) Port.Open();
        }

        private byte[] DoTXRX(byte[] CMD)
        {
            
            // Drops stale input so that the line read next answers this command.
            TWNPort.DiscardInBuffer();
            TWNPort.WriteLine(GetPRSfromByteArray(CMD));
            // Blocks until a carriage return or the 2-second ReadTimeout, which throws a
            // TimeoutException to the caller. An empty line parses to null.
            return GetByteArrayfromPRS(TWNPort.ReadLine());
        }
        
        /// <summary>
        /// When Source is null, Add itself is returned, not a copy.
        /// </summary>
        private byte[] AddByteArray(byte[] Source, byte[] Add)
        {
            if (Source == null)
            {
                Source = Add;
                return Source;
            }
            byte[] Target = new byte[Source.Length + Add.Length];
            for (int i = 0; i < Source.Length; i++) Target[i] = Source[i];
            for (int i = Source.Length; i < Target.Length; i++) Target[i] = Add[i - Source.Length];
            return Target;
        }

        /// <summary>
        /// Has no bounds check: an index or count past Source throws, and a negative count makes
        /// the allocation throw.
        /// </summary>
        byte[] GetSegmentFromByteArray(byte[] Source, int index, int count)
        {
            byte[] Target = new byte[count];
            for (int i = index; i < index + count; i++) Target[i - index] = Source[i];
            return Target;
        }

        /// <summary>
        /// Returns false instead of throwing when either segment would run past its array. Null
        /// arrays still throw.
        /// </summary>
        bool CompareArraysSegments(byte[] Array1, int index1, byte[] Array2, int index2, int count)
        {
            if (index1 + count > Array1.Length || index2 + count > Array2.Length) return false;
            for (int i = 0; i < count; i++) if (Array1[i + index1] != Array2[i + index2]) return false;
            return true;
        }


        /// <summary>
        /// Reads two hex characters per byte and ignores an odd trailing character. For example,
        /// "0001AB" becomes {00, 01, AB}; an empty string becomes null.
        /// </summary>
        private byte[] GetByteArrayfromPRS(string PRSString)
        {
            if (PRSString.Length < 1) return null;
            byte[] PRSStream = new byte[PRSString.Length / 2];
            for (int i = 0; i < PRSStream.Length; i++)
                PRSStream[i] = byte.Parse(PRSString.Substring(i * 2, 2), NumberStyles.HexNumber);
            return PRSStream;
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, so {0x0D, 0x01} becomes "0D01". An empty array
        /// gives null.
        /// </summary>
        private string GetPRSfromByteArray(byte[] PRSStream)
        {
            if (PRSStream.Length < 1) return null;
            String PRSString = null;
            for (int i = 0; i < PRSStream.Length; i++)
                PRSString += PRSStream[i].ToString("X2");
            return PRSString;
        }
        #endregion     
        
    }
}
