/*
 * A boolean shared between threads, stored as an int and written with Interlocked.Exchange. A
 * beacon's caller sets and clears it through Start and Stop, and the worker thread polls Test to
 * decide whether to keep looping.
 */
using System.Threading;

namespace Quasalia.Komado.KomadoEngine.Utils
{
    /// <summary>インターロックスでbool値を変更するフラグです。</summary>
    class InterlockedFlag
    {
        //========================================================
        /// <summary>データメンバー</summary>
        //========================================================
        /// <summary>フラットフラグ</summary>
        private int m_nFlag = 0;
        //--------------------------------------------------------

        //========================================================
        /// <summary>コンストラクタ・デストラクタ</summary>
        //========================================================
        /// <summary>InterlockedFlagのコンストラクタです。</summary>
        /// <param name="b">初期値</param>
        /// <returns>ありません</returns>
        public InterlockedFlag(bool b)
        {
            // True is stored as -1 and false as 0. Test treats any non-zero value as true.
            m_nFlag = (true == b) ? -1 : 0;
        }

        public InterlockedFlag()
        {
            m_nFlag = 0;
        }
        //--------------------------------------------------------

        //========================================================
        /// <summary>publicメソッド</summary>
        //========================================================
        /// <summary>fleagの値を設定する</summary>
        /// <remarks>ファンクション</remarks>
        public void Set(bool b)
        {
            int nNewFlag = (true == b) ? -1 : 0;
            // The atomic exchange also acts as a full memory fence, so a worker polling Test sees
            // a Stop's change.
            Interlocked.Exchange(ref m_nFlag, nNewFlag);
        }

        /// <summary>変数の値をテストします</summary>
        /// <remarks>ファンクション</remarks>
        public bool Test()
        {
            int nOldFlag = 0;
            // The field is read as the call's argument and copied into the local. Test only reads
            // the flag and never changes it.
            Interlocked.Exchange(ref nOldFlag, m_nFlag);

            return 0 != nOldFlag;
        }
        //--------------------------------------------------------
    }
}
