using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TWN4_NFC_Reader;
using Xunit;

namespace LannoRel.Modbus.Tests
{
    /// <summary>
    /// NFCReader connecting, searching, reading and writing against the reader stand-in on COM7 in the working folder.
    /// </summary>
    public class NFCReaderTests
    {
        private static StandIn Reader(string options)
        {
            return StandIn.Serial(Path.Combine(Environment.CurrentDirectory, "COM7"),
                "EXEC:mono " + StandIn.Exe("TWN4Reader.exe") + " --com 7 " + options, () =>
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        "SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_09D8&PID_0420\\TWN4STANDIN\\Device Parameters"))
                    {
                        return key != null && key.GetValue("PortName") != null;
                    }
                });
        }

        private static ushort Search(NFCReader nfc, out ushort icReference, out bool fail)
        {
            ushort tagType = 0;
            icReference = 0;
            fail = false;
            nfc.TWN4_SearchTAG(ref tagType, ref icReference, ref fail);
            return tagType;
        }

        [Fact]
        public void ConnectsThroughTheRegistryOrByPortNumberAndFailsWithoutAReader()
        {
            NFCReader nfc = new NFCReader();
            ushort icReference;
            bool fail;
            using (Reader("--tag none"))
            {
                Assert.Equal(0, nfc.TWN4_USBconnect());
                Search(nfc, out icReference, out fail);
                Assert.True(fail);
                nfc.TWN4_USBDisconnect();
                // Once disconnected, asking for the UID throws; a connected reader with no tag
                // returns null instead.
                Assert.Throws<InvalidOperationException>(() => nfc.TWN4_GetUID());

                Assert.Equal(0, nfc.TWN4_USBconnectPortNo(7));
                Assert.Null(nfc.TWN4_GetUID());
                Assert.Equal(-1, nfc.TWN4_USBconnectPortNo(8));
                Assert.Equal(-1, nfc.TWN4_USBconnectPortNo(300));
            }
            Assert.Equal(-1, nfc.TWN4_USBconnectPortNo(0));
            Assert.Equal(-1, nfc.TWN4_USBconnect());
        }

        [Theory]
        [InlineData(0x5a)]
        [InlineData(0x5e)]
        public void Iso15693TagIsFoundAndABlockWrittenAndReadBack(int icReference)
        {
            using (Reader("--tag iso15693 --uid E0040150A1B2C3D4 --ic " + icReference.ToString("x2")))
            {
                NFCReader nfc = new NFCReader();
                Assert.Equal(0, nfc.TWN4_USBconnectPortNo(7));
                ushort ic;
                bool fail;
                Assert.Equal(1, Search(nfc, out ic, out fail));
                Assert.False(fail);
                Assert.Equal(icReference, ic);
                // Only the first 8 bytes of the returned UID are compared with the --uid value.
                Assert.Equal(new byte[] { 0xE0, 0x04, 0x01, 0x50, 0xA1, 0xB2, 0xC3, 0xD4 }, nfc.TWN4_GetUID().Take(8));

                Assert.True(nfc.TWN4_WriteSingleBlock(300, 1, new byte[] { 1, 2, 3, 4 }));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, nfc.TWN4_ReadSingleBlock(300, 1, ref fail));
                Assert.False(fail);
                nfc.TWN4_USBDisconnect();
            }
        }

        [Fact]
        public void Iso14443TagBlocksAbove255AreInSector1AndAnUnknownTagTypeFails()
        {
            using (Reader("--tag iso14443"))
            {
                NFCReader nfc = new NFCReader();
                Assert.Equal(0, nfc.TWN4_USBconnectPortNo(7));
                ushort ic;
                bool fail;
                Assert.Equal(2, Search(nfc, out ic, out fail));
                Assert.False(fail);

                // Blocks 44 and 300 each keep their own data, so a block number above 255 is not
                // folded onto a lower block.
                Assert.True(nfc.TWN4_WriteSingleBlock(44, 2, new byte[] { 1, 2, 3, 4 }));
                Assert.True(nfc.TWN4_WriteSingleBlock(300, 2, new byte[] { 5, 6, 7, 8 }));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, nfc.TWN4_ReadSingleBlock(44, 2, ref fail));
                Assert.Equal(new byte[] { 5, 6, 7, 8 }, nfc.TWN4_ReadSingleBlock(300, 2, ref fail));
                Assert.False(fail);

                Assert.Null(nfc.TWN4_ReadSingleBlock(44, 3, ref fail));
                Assert.True(fail);
                Assert.False(nfc.TWN4_WriteSingleBlock(44, 3, new byte[] { 9, 9, 9, 9 }));
                nfc.TWN4_USBDisconnect();
            }
        }
    }
}
