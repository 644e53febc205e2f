/*
 * Singleton, created when the type initializes, that reads values from the assembly's embedded
 * resource set named after the assembly plus ".Resources". Typed helpers parse the string values
 * into integers or integer arrays.
 */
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
			// A missing key makes GetObject return null, which GetInt and GetIntArray then fail to
			// parse. A non-string resource throws InvalidCastException at the cast.
			return (string)resourceManager.GetObject(s);
		}

        public int GetInt(string s )
        {
	        return int.Parse( GetString(s) );
        }

        public int[] GetIntArray(string s)
        {
	        List<int> list = new List<int>();

	        // Values are comma-separated. For example, "10,20,30" gives {10, 20, 30}. Whitespace
	        // around items is accepted by int.Parse, but an empty item as in "1,,2" throws
	        // FormatException.
	        string []p = GetString(s).Split(',');
	        foreach( string z in p )
	        {
		        list.Add(int.Parse(z)); 
	        }
	        return list.ToArray();
        }
        //--------------------------------------------------------
		public static ResourceLoader GetInstance() { return instance; }
		//========================================================
		/// <summary>コンストラクタ</summary>
		//========================================================
		private ResourceLoader()
		{
            Assembly assm = this.GetType().Assembly;
			// Lookups follow ResourceManager's culture fallback, starting from the current UI
			// culture.
			resourceManager = new ResourceManager( this.GetType().Assembly.GetName().Name + ".Resources" , assm );
		}
	}
}
