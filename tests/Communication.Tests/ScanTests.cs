/*
 * Tests Bluetooth scanning against TestApp: the outgoing beacon is read from loopback broadcast
 * UDP, phone and PC beacon frames are injected with Peer.Beacon, and results are observed through
 * TestApp.Searched and BlueToothQueue. Every test calls TestApp.Start first. A control beacon from
 * a fresh address acts as a barrier: once it appears, earlier frames have been handled, so a null
 * lookup afterwards means a frame was dropped, not that it is still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Xunit;

namespace Communication.Tests
{
    public class ScanTests
    {
        static ShareEndUser Find(long addr)
        {
            return BlueToothQueue.GetInstance().Find((ulong)addr);
        }

        /// <summary>
        /// Layout: a 0xFF byte, the low six bytes of the address from BitConverter, the part index,
        /// the part count, then UTF-8 text; for example PcFrame(0x00B1B2B3B4D5, 1, 2, "pc-") on a
        /// little-endian host gives FF D5 B4 B3 B2 B1 00 01 02 followed by the text bytes.
        /// </summary>
        static byte[] PcFrame(long addr, int index, int count, string text)
        {
            return new byte[] { 0xFF }.Concat(BitConverter.GetBytes(addr).Take(6)).Concat(new[] { (byte)index, (byte)count }).Concat(Encoding.UTF8.GetBytes(text)).ToArray();
        }

        /// <summary>
        /// Keeps only datagrams whose first eight bytes equal from and whose next two bytes equal
        /// 0x02C5, and returns each one without its first 11 bytes; the 3000 ms timeout makes
        /// Receive throw, failing the test, if too few arrive.
        /// </summary>
        static List<byte[]> Listen(long from, int count)
        {
            var frames = new List<byte[]>();
            using (var udp = new UdpClient())
            {
                // ReuseAddress lets this listener share the port with other sockets already bound
                // to it.
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), TestApp.AirPort));
                udp.Client.ReceiveTimeout = 3000;
                while (frames.Count < count)
                {
                    IPEndPoint remote = null;
                    var datagram = udp.Receive(ref remote);
                    if (BitConverter.ToInt64(datagram, 0) == from && BitConverter.ToUInt16(datagram, 8) == 0x02C5)
                    {
                        frames.Add(datagram.Skip(11).ToArray());
                    }
                }
            }
            return frames;
        }

        [Fact]
        public void BeaconCarriesTheRadioAddressAndTheNameInAtMostThreeParts()
        {
            TestApp.Start();
            Assert.Equal(0xFF, Listen(TestApp.RadioAddress, 1)[0][0]);

            var saved = EvritraBusiness.DeviceName;
            // A 50-character name; the beacon data is built while this name is set, and the saved
            // name is restored before StartBeacon, so the beacon keeps the name it was built with.
            EvritraBusiness.DeviceName = new string('n', 40) + "0123456789";
            var beacon = new MultiBeacon();
            beacon.BuildBeaconData();
            EvritraBusiness.DeviceName = saved;
            beacon.StopBeacon();
            beacon.StartBeacon(BlueToothDevice.GetInstance().GetRadio());
            try
            {
                // Twelve frames are read so that each part is likely seen; only frames whose count
                // byte (8) is 3 are kept, one per index byte (7), in index order.
                var parts = Listen(TestApp.RadioAddress, 12).Where(f => f[8] == 3).GroupBy(f => f[7]).OrderBy(g => g.Key).Select(g => g.First()).ToList();
                Assert.Equal(new byte[] { 1, 2, 3 }, parts.Select(f => f[7]));
                Assert.All(parts, f => Assert.Equal(BitConverter.GetBytes(TestApp.RadioAddress).Take(6), f.Skip(1).Take(6)));
                // The three parts join to 45 characters, so the last 5 characters of the
                // 50-character name are not sent.
                Assert.Equal(new string('n', 40) + "01234", string.Concat(parts.Select(f => Encoding.UTF8.GetString(f, 9, f.Length - 9))));
            }
            finally
            {
                beacon.StopBeacon();
            }
        }

        [Fact]
        public void PhoneBeaconPartsRegisterOneEndWithTheJoinedName()
        {
            TestApp.Start();
            // Part 2 arrives before part 1 and only part 1 carries the Bluetooth address; the end
            // is found under that address, named from the parts in index order ("My " + "Phone"),
            // and keeps the sending address le as ActiveAddress.
            long ap = 0x0000AA0000C1, blue = 0x00B1B2B3B401, le = 0x0000CC0000C1;
            Peer.Beacon(le, Peer.PhoneFrame(ap, 2, 2, 0, "Phone"));
            Peer.Beacon(le, Peer.PhoneFrame(ap, 2, 1, blue, "My "));
            var found = TestApp.Wait(TestApp.Searched, s => s.Value && s.Key.BlueAddr == (ulong)blue).Key;
            Assert.Equal("My Phone", found.UserName);
            Assert.Equal(EmEndType.Phone, found.EndType);
            Assert.Equal(le, found.ActiveAddress);
            // Repeating part 2 must not add a second Searched entry for an end that is already
            // registered.
            Peer.Beacon(le, Peer.PhoneFrame(ap, 2, 2, 0, "Phone"));
            Assert.Equal(1, TestApp.Searched.Count(s => s.Key.BlueAddr == (ulong)blue));
        }

        [Fact]
        public void ScanRulesDemoModeScanPcSwitchCompanyIdAndPartLimit()
        {
            TestApp.Start();
            EvritraBusiness.IsBlueToothDemo = true;
            // While demo mode is on, neither this frame nor the next one, sent with the extra
            // 0x1234 argument, may register, yet the control beacon that follows does.
            Peer.Beacon(0x11, Peer.PhoneFrame(0x0000AA0000D1, 1, 1, 0x00B1B2B3B4D1, "demo"));
            Peer.Beacon(0x12, Peer.PhoneFrame(0x0000AA0000D2, 1, 1, 0x00B1B2B3B4D2, "other"), 0x1234);
            Assert.NotNull(Control(0x00B1B2B3B4E1));
            EvritraBusiness.IsBlueToothDemo = false;
            Assert.Null(Find(0x00B1B2B3B4D1));
            Assert.Null(Find(0x00B1B2B3B4D2));

            // With IsScanPC off, even a complete single-part PC frame is ignored.
            EvritraBusiness.IsScanPC = false;
            Peer.Beacon(0x13, PcFrame(0x00B1B2B3B4D3, 1, 1, "pc"));
            Assert.NotNull(Control(0x00B1B2B3B4E2));
            EvritraBusiness.IsScanPC = true;
            Assert.Null(Find(0x00B1B2B3B4D3));

            // A four-part name must never register, while the two-part PC name, sent with its
            // parts out of order, is joined into "pc-two".
            for (int i = 1; i <= 4; i++)
            {
                Peer.Beacon(0x14, PcFrame(0x00B1B2B3B4D4, i, 4, "p" + i));
            }
            Peer.Beacon(0x15, PcFrame(0x00B1B2B3B4D5, 2, 2, "two"));
            Peer.Beacon(0x15, PcFrame(0x00B1B2B3B4D5, 1, 2, "pc-"));
            // Control runs first, so the name is read only after the earlier frames have been
            // handled; a missing control end yields null and fails the assertion.
            Assert.Equal("pc-two", Control(0x00B1B2B3B4E3).Key == null ? null : Find(0x00B1B2B3B4D5).UserName);
            Assert.Equal(EmEndType.Pc, Find(0x00B1B2B3B4D5).EndType);
            Assert.Null(Find(0x00B1B2B3B4D4));
        }

        /// <summary>
        /// Sends a single-part phone beacon that uses blue as both addresses and waits for its
        /// positive Searched entry, which marks the earlier frames as handled.
        /// </summary>
        static KeyValuePair<ShareEndUser, bool> Control(long blue)
        {
            Peer.Beacon(0x20, Peer.PhoneFrame(blue, 1, 1, blue, "control"));
            return TestApp.Wait(TestApp.Searched, s => s.Value && s.Key.BlueAddr == (ulong)blue);
        }

        [Fact]
        public void EndUnseenForFiveSecondsIsLost()
        {
            TestApp.Start();
            var end = Control(0x00B1B2B3B4F1).Key;
            // Allows 8000 ms for the negative Searched entry of this end, after which it must also
            // be gone from BlueToothQueue.
            Assert.NotNull(TestApp.Wait(TestApp.Searched, s => !s.Value && s.Key == end, 8000).Key);
            Assert.Null(Find(0x00B1B2B3B4F1));
        }
    }
}
