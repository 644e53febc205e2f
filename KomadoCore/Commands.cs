/*
 * Text commands a receiver sends to ask for part of a display: GetCommand formats one ASCII line,
 * and CommandMaker parses the first line of a byte buffer back into a GetCommand, or returns null.
 */
using System;
using System.Drawing;
using System.Text;

namespace Quasalia.Komado.KomadoCore
{
    public interface IKomadoCommand
    {
        byte[] ToBytes();
    }

    /// <summary>"GET uuid x y width height codec" CR LF: a receiver asks for an area of the display.</summary>
    public class GetCommand : IKomadoCommand
    {
        private Guid uuid;
        private Rectangle rect;
        private CodecKind codec;

        public GetCommand(Guid uuid, Rectangle rect, CodecKind codec)
        {
            this.uuid = uuid;
            this.rect = rect;
            this.codec = codec;
        }

        public Guid Uuid
        {
            get { return (uuid); }
        }

        public Rectangle Rect
        {
            get { return (rect); }
        }

        public CodecKind Codec
        {
            get { return (codec); }
        }

        public byte[] ToBytes()
        {
            // The codec is written by its enum name, for example "GET <uuid> 0 0 640 480 Png"
            // followed by CR LF, which is the form FromBytes parses.
            return Encoding.ASCII.GetBytes(string.Format("GET {0:D} {1} {2} {3} {4} {5}\r\n",
                uuid, rect.X, rect.Y, rect.Width, rect.Height, codec));
        }
    }

    public static class CommandMaker
    {
        /// <summary>The command of the first line in the bytes, or null for a line it doesn't know.</summary>
        public static IKomadoCommand FromBytes(byte[] bytes, int offset, int count)
        {
            // Only text before the first LF counts, and a trailing CR is removed, so a buffer
            // holding several commands yields just the first.
            string line = Encoding.ASCII.GetString(bytes, offset, count).Split('\n')[0].TrimEnd('\r');
            string[] words = line.Split(' ');

            Guid uuid;
            int x, y, width, height;
            CodecKind codec;
            // Words are split on single spaces, so doubled spaces add empty words and fail the
            // count of 7; Enum.TryParse also accepts a number, which IsDefined rejects when it
            // names no CodecKind.
            if (words.Length == 7 && words[0] == "GET" && Guid.TryParseExact(words[1], "D", out uuid)
                && int.TryParse(words[2], out x) && int.TryParse(words[3], out y)
                && int.TryParse(words[4], out width) && int.TryParse(words[5], out height)
                && Enum.TryParse(words[6], out codec) && Enum.IsDefined(typeof(CodecKind), codec))
            {
                return new GetCommand(uuid, new Rectangle(x, y, width, height), codec);
            }
            return null;
        }
    }
}
