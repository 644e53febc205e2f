using System;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;

namespace Quasalia.Komado.KomadoEngine
{
	/// <summary>リソースファイルプロパティファイル)を読み込むクラスです。 </summary>
	class ResourceLoader
	{
		//========================================================
		/// <summary>static メンバー</summary>
		//========================================================
		private static ResourceLoader instance = new ResourceLoader();
		//--------------------------------------------------------

		//========================================================
		/// <summary>データメンバー</summary>
		//========================================================
		private ResourceManager	resourceManager = null;
		//--------------------------------------------------------

		//========================================================
		/// <summary>publicメソッド</summary>
		//========================================================
		public string GetString( string s )
		{
            string str = (string)resourceManager.GetObject(s);
			return (str);
		}

        public int GetInt(string s )
        {
            int nValue = int.Parse( GetString(s) );
	        return( nValue );
        }

        public int[] GetIntArray(string s)
        {
	        string []p = null;
	        List<int> list = new List<int>();

	        p = GetString(s).Split(',');
	        foreach( string z in p )
	        {
		        list.Add(int.Parse(z)); 
	        }
	        int []c = list.ToArray();
	        return( c );
        }
        //--------------------------------------------------------
		public static ResourceLoader GetInstance() { return instance; }
		//========================================================
		/// <summary>コンストラクタ</summary>
		//========================================================
		private ResourceLoader()
		{
            Assembly assm = this.GetType().Assembly;
			resourceManager = new ResourceManager( this.GetType().Assembly.GetName().Name + ".Resources" , assm );
		}
	}
}
