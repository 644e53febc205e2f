/*
 * Checks that the parsers refuse a header whose signature or kind they do not know, and that the
 * command parser returns null for lines it cannot read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Quasalia.Komado.KomadoCore;
using Xunit;

namespace Komado.Tests
{
    public class CoreTests
    {
        internal static MemoryStream Header(uint signature, uint kind)
        {
            // Ten 32-bit words make 40 bytes, which matches the 40 in the second word. Each word's
            // BitConverter bytes are reversed, so on a little-endian machine the most significant
            // byte is written first.
            var words = new uint[] { signature, 40, 100, 0, 0, 0, 0, kind, 0, 0 };
            return new MemoryStream(words.SelectMany(w => BitConverter.GetBytes(w).Reverse()).ToArray());
        }

        [Fact]
        public void HeadersOfAnotherSignatureOrKindAreRefused()
        {
            // The first line shows the accepted pair. The second changes only the signature, and
            // the third raises only the kind by one; both are refused.
            Assert.IsAssignableFrom<IKmdTcpErrorPacket>(KmdTcpPacketMaker.FromStream(Header(0x6B6D6443, 0x6572726F)));
            Assert.Throws<InvalidDataException>(() => KmdBase.FromStream(Header(0x6B6D6444, 0x6572726F)));
            Assert.Throws<InvalidDataException>(() => KmdTcpPacketMaker.FromStream(Header(0x6B6D6443, 0x696D6167 + 1)));
        }

        [Theory]
        [InlineData("PUT 1b4e28ba-2fa1-11d2-883f-0016d3cca427 0 0 8 8 Png\r\n")]
        [InlineData("GET 1b4e28ba-2fa1-11d2-883f-0016d3cca427 0 0 8 8 Gif\r\n")]
        [InlineData("GET not-a-uuid 0 0 8 8 Png\r\n")]
        public void CommandsItDoesNotKnowAreNull(string line)
        {
            var bytes = Encoding.ASCII.GetBytes(line);
            Assert.Null(CommandMaker.FromBytes(bytes, 0, bytes.Length));
        }
    }
}
