/*
 * Encodes and decodes the beacon datagram. The layout is a 4-byte tag (KMDa for a request, KMDz
 * for a reply), a 4-byte big-endian size field, a 4-byte big-endian version equal to
 * major*100+minor, and then 16 UUID bytes laid out by UuidUtility. The constructor is private.
 * Senders build packets with FromParams and serialize them with ToByteArray, and receivers parse
 * them with FromBytes, which throws KomadoEngineException for data it rejects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Quasalia.Komado.KomadoCore;

namespace Quasalia.Komado.KomadoEngine
{


    /// <summary>Transponder間で使われるパケットをエンコード及びデコードするクラス</summary>
    class CallingCardPacket
    {
        //========================================================
        /// <summary>CONST</summary>
        //========================================================
        ///  <summary>パケットの種類</summary>
        public enum PacketKind { KMD_A = 0, KMD_Z };
        //--------------------------------------------------------

        //========================================================
        /// <summary>データメンバー</summary>
        //========================================================
        private PacketKind kind;
        /// <summary>
        /// dataSize is only filled by FromBytes. ToByteArray writes KmdUdpIamHere.Size instead of
        /// this field.
        /// </summary>
        private int dataSize;
        private int versionMajor;
        private int versionMinor;
        private Guid uuid;
        /// <summary>
        /// These tag arrays are shared by every instance, and ToByteArray copies their bytes into
        /// its list rather than handing them out.
        /// </summary>
        static private byte[] bytesKmdA;
        static private byte[] bytesKmdZ;
        //--------------------------------------------------------

        //========================================================
        /// <summary>static コンストラクタ</summary>
        //========================================================
        static CallingCardPacket()
        {
            bytesKmdA = new byte[4];
            bytesKmdA[0] = 0x4b; //="K"
            bytesKmdA[1] = 0x4d; //="M"
            bytesKmdA[2] = 0x44; //="D"
            bytesKmdA[3] = 0x61; //="a"

            bytesKmdZ = new byte[4];
            bytesKmdZ[0] = 0x4b; //="K"
            bytesKmdZ[1] = 0x4d; //="M"
            bytesKmdZ[2] = 0x44; //="D"
            bytesKmdZ[3] = 0x7a; //="z"
        }

        //========================================================
        /// <summary>privateメソッド</summary>
        //========================================================
        /// <summary>何もしないコンストラクタです。</summary>
        private CallingCardPacket()
        {
        }
        //--------------------------------------------------------

        //========================================================
        /// <summary>publicメソッド</summary>
        //========================================================
        public PacketKind Kind { get { return kind; } }
        public int MajorVersion { get { return versionMajor; } }
        public int MinorVersion { get { return versionMinor; } }
        public Guid Uuid { get { return uuid; } }

        /// <summary>パケットをバイト列にエンコードして返す</summary>
        /// <returns>符号化したバイト列</returns>
        public byte[] ToByteArray()
        {
            byte[] bytesKMD = null;

            byte[] bytesSize = null;
            byte[] bytesVersion = null;
            {
                //バージョンを作る
                uint nVersion = (uint)(MajorVersion * 100 + MinorVersion);
                bytesVersion = BitConverter.GetBytes(nVersion);
                // Reversing on little-endian hosts makes the wire order big-endian whatever the
                // host order is.
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(bytesVersion); //little->big endian
            }

            if (PacketKind.KMD_A == kind)
                bytesKMD = bytesKmdA;
            else
                bytesKMD = bytesKmdZ;

            List<byte> list = new List<byte>();
            //datasize
            bytesSize = BitConverter.GetBytes(KmdUdpIamHere.Size);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytesSize);

            list.AddRange(bytesKMD);
            list.AddRange(bytesSize);
            list.AddRange(bytesVersion);
            list.AddRange(UuidUtility.Uuid2Array(uuid));
            return list.ToArray();
        }

        /// <summary>符号化したバイト列からCallingCardPacketインスタンスを取得します。</summary>
        /// <returns>復号したインスタンス</returns>
        public static CallingCardPacket FromBytes(byte[] srcBytes)
        {
            CallingCardPacket ret = null;
            MemoryStream ms = null;
            byte[] lenBytes = null;
            byte[] versionBytes = null;
            byte[] uuidBytes = null;
            ret = new CallingCardPacket();
            // Inputs shorter than KmdUdpIamHere.Size are rejected. Longer ones are accepted and
            // their trailing bytes ignored. A null array throws NullReferenceException here.
            if (srcBytes.Length < KmdUdpIamHere.Size)
                throw new KomadoEngineException();
            ms = new MemoryStream(srcBytes);
            try
            {
                byte[] kmdBytes = new byte[4];
                // The fields are read in the same fixed order ToByteArray writes them: tag, size,
                // version, UUID (4+4+4+16 bytes).
                ms.Read(kmdBytes, 0, 4);
                // An unrecognized tag throws, which BeaconBase.DecodePacket turns into a null
                // packet.
                if (ArrayUtil.IsEqualBytes(bytesKmdA, kmdBytes))
                    ret.kind = PacketKind.KMD_A;
                else if (ArrayUtil.IsEqualBytes(bytesKmdZ, kmdBytes))
                    ret.kind = PacketKind.KMD_Z;
                else
                    throw new KomadoEngineException();

                lenBytes = new byte[4];
                ms.Read(lenBytes, 0, lenBytes.Length);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(lenBytes);

                // The decoded size is stored but not compared with the datagram's real length.
                ret.dataSize = (int)BitConverter.ToUInt32(lenBytes, 0);
                versionBytes = new byte[4];
                ms.Read(versionBytes, 0, versionBytes.Length);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(versionBytes);

                uint nVersion = BitConverter.ToUInt32(versionBytes, 0);
                // This reverses the encoding: 102 gives major 102/100 = 1 and minor 102 - 100 = 2.
                ret.versionMajor = (int)(nVersion / 100);
                ret.versionMinor = (int)nVersion - ret.versionMajor * 100;

                uuidBytes = new byte[16];
                ms.Read(uuidBytes, 0, uuidBytes.Length);
                ret.uuid = UuidUtility.Array2Uuid(uuidBytes);
                Debug.WriteLine("UUID:" + ret.uuid.ToString());
            }
            finally
            {
                ms.Close();
            }
            return ret;
        }

        /// <summary>パラメータからCallingCardPacketインスタンスを作ります。</summary>
        /// <returns>作成したインスタンス</returns>
        public static CallingCardPacket FromParams(PacketKind newKind, int major, int minor, Guid newUuid)
        {
            // Packets built here leave dataSize at 0, which ToByteArray never reads.
            CallingCardPacket ret = new CallingCardPacket();
            ret.kind = newKind;
            ret.versionMajor = major;
            ret.versionMinor = minor;
            ret.uuid = newUuid;
            return ret;
        }
        //--------------------------------------------------------
    }
}
