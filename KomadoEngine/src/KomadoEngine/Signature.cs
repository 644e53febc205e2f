/*
 * Immutable record of the UUID and protocol version that BeaconBase stamps into every packet it
 * sends. Manager.CreateSignature fills it from the caller's UUID and the version resource. The
 * parameterless constructor gives version 0.0 and an empty UUID.
 */
using System;

namespace Quasalia.Komado.KomadoEngine
{
    /// <summary>通信相手を識別するUUIDとバージョンを保持するクラスです。</summary>
    internal class Signature
    {
        //========================================================
        /// <summary>データメンバー</summary>
        //========================================================
        private int majorVersion;
        private int minorVersion;
        private Guid uuid;
        //--------------------------------------------------------

        //========================================================
        /// <summary>コンストラクタ・デストラクタ</summary>
        //========================================================
        public Signature( Guid uid, int major, int minor )
        {
            // Nothing is validated here. A minor version of 100 or more will not survive
            // CallingCardPacket's major*100+minor encoding.
            majorVersion = major;
            minorVersion = minor;
            uuid = uid;
        }

        public Signature()
        {
            // These defaults are written explicitly, though they equal what the fields would hold
            // anyway.
            majorVersion = 0;
            minorVersion = 0;
            uuid = Guid.Empty;
        }
        //--------------------------------------------------------

        //========================================================
        /// <summary>publicメソッド</summary>
        //========================================================
        public int MajorVersion { get { return majorVersion; } }
        public int MinorVersion { get { return minorVersion; } }
        public Guid Uuid { get { return uuid; } }
        //--------------------------------------------------------
    }
}
