/*
 * Checks frame building by CommandBuilder and frame checking by PacketHandler. A frame is the sync
 * byte 0x55, the address, the data length, the instruction, the data, and a checksum byte chosen
 * so that all bytes add up to zero modulo 256. Headers are four bytes; addresses above 240 and
 * lengths above 251 are rejected.
 */
using System;
using System.Linq;
using Garverel.Reader.Core.Builders;
using Garverel.Reader.Core.Communication;
using Garverel.Reader.Core.Communication.StatusCodes;
using Garverel.Reader.Core.Exceptions;
using Xunit;

namespace Garverel.Reader.Tests
{
    public class FrameTests
    {
        private readonly CommandBuilder _builder = new CommandBuilder();
        private readonly PacketHandler _handler = new PacketHandler();

        [Fact]
        public void BuiltFramesSumToZeroAndReadBack()
        {
            var reset = _builder.CreateCommand(InstructionCode.ResetCard, 3).Bytes();
            var apdu = _builder.CreateCommand(InstructionCode.PassAttachedDataToCard, 3, new byte[] { 0x00, 0xA4, 0xFF }).Bytes();

            // The reset has no data, so its length is 0; 0x55 + 0x03 + 0x00 + 0x20 = 0x78, and
            // 0x78 + 0x88 = 0x100, which is 0 modulo 256.
            Assert.Equal(new byte[] { 0x55, 0x03, 0x00, 0x20, 0x88 }, reset);
            // Length 3 counts the three data bytes; the sum 0x55 + 0x03 + 0x03 + 0x40 + 0x00 +
            // 0xA4 + 0xFF = 0x23E, and adding 0xC2 gives 0x300.
            Assert.Equal(new byte[] { 0x55, 0x03, 0x03, 0x40, 0x00, 0xA4, 0xFF, 0xC2 }, apdu);
            Assert.True(_handler.IsPacketValid(apdu).Success);
            var packet = _handler.MapBytesToPacket(apdu);
            Assert.Equal(new byte[] { 0x00, 0xA4, 0xFF }, packet.Data);
            Assert.Equal(InstructionCode.PassAttachedDataToCard, packet.InstructionCode);
        }

        [Fact]
        public void PayloadIsBoundAt251Bytes()
        {
            // 251 data bytes plus four header bytes and one checksum make 256.
            Assert.Equal(256, _builder.CreateCommand(InstructionCode.PassAttachedDataToCard, 1, new byte[251]).Bytes().Length);
            // One byte over the bound is refused while the command is being created, before any
            // bytes are produced.
            Assert.Throws<InvalidPacketException>(() => _builder.CreateCommand(InstructionCode.PassAttachedDataToCard, 1, new byte[252]));
        }

        /// <summary>
        /// Each row gives a header and a fragment of its expected error: three bytes, five bytes,
        /// sync 0x54, address 0xF1 (241) and length 0xFC (252).
        /// </summary>
        [Theory]
        [InlineData("550100", "less than 4")]
        [InlineData("5401000000", "more than 4")]
        [InlineData("54010000", "Sync")]
        [InlineData("55F10000", "240")]
        [InlineData("5501FC00", "251")]
        public void BadHeadersAreRejected(string header, string error)
        {
            var result = _handler.IsHeaderValid(Convert.FromHexString(header));

            Assert.True(result.Failure);
            Assert.Contains(error, result.Error);
        }

        [Fact]
        public void WrongChecksumOrShortFrameIsRejected()
        {
            // The reset frame from above with its checksum raised from 0x88 to 0x89.
            Assert.Contains("checksum", _handler.IsPacketValid(Convert.FromHexString("5503002089")).Error);
            // The header declares two data bytes, but only one follows and there is no checksum
            // byte.
            Assert.Contains("length", _handler.IsPacketValid(Convert.FromHexString("55030240A4")).Error);
        }
    }
}
