/*
 * Holds one battle report's id, message, time and read flag, built locally from text or from a
 * server XML node; Read marks it read on the server.
 */
using System;
using System.Xml;

using UnityEngine;
using Sydano.Common.Client;

namespace Sydano.Common.Client
{
	public class BattleReport
	{
		public long id;
		public DateTime updateTime;
		public string message;
		public bool bRead;
		
		/// <summary>
		/// Local reports never set id, so it stays 0 and Read would post "id=0".
		/// </summary>
		public BattleReport(string str)
		{
			updateTime = DateTime.Now;
			bRead = false;
			message = str;
		}
		
		public BattleReport( XmlNode node )
		{
			id = long.Parse( node.SelectSingleNode( "id" ).InnerText );
			message = node.SelectSingleNode( "message" ).InnerText;
			// Only the value 1 counts as read; "0" or "2" leave it unread.
			bRead = 1 == int.Parse( node.SelectSingleNode( "read" ).InnerText );
			// Invariant culture keeps date parsing independent of device locale.
			updateTime = DateTime.Parse( node.SelectSingleNode( "updatetime" ).InnerText, System.Globalization.CultureInfo.InvariantCulture );
		}
		
		public void Read()
		{
			// Reports already read skip the server call.
			if ( true == bRead ) return;
			
			string url = CommonGlobals.serverRouter.readReport_Url;
			string data = "id=" + id;
			string str = Utils.PostWebRequest( url, data, CommonGlobals.commKey, CommonGlobals.token );
			// Any reply containing "error" or "invalid" counts as failure; bRead stays false so a
			// later Read retries.
			if ( true == ( str.Contains( "error" ) || str.Contains( "invalid" ) ) )
			{
				Utils.WriteLog( "BattleReport.read occurs error:" + str + "\ndata=" + data, LogLevel.Error );
				return ;
			}

			bRead = true;
			return ;
		}
	}
}
