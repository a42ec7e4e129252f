/*
 * Fills a task record from an XML node by reading eleven named child elements. A missing child
 * makes SelectSingleNode return null, so the constructor throws; non-numeric text in an integer
 * field makes int.Parse throw.
 */
using System;
using System.Xml;
using Sydano.Common.Client;

namespace Sydano.Common.Client
{
public class PlayerTask
{
	public PlayerTask( XmlNode task )
	{
		id = int.Parse( task.SelectSingleNode( "id" ).InnerText );
		// The ownerid, mapid and bigmapid elements are kept as raw text, not parsed into numbers.
		ownerId = task.SelectSingleNode( "ownerid" ).InnerText;
		name = task.SelectSingleNode( "name" ).InnerText;
		award = int.Parse( task.SelectSingleNode( "award" ).InnerText );
		// createdate is parsed with the invariant culture's date format, whatever the phone's.
		createdTime = DateTime.Parse( task.SelectSingleNode( "createdate" ).InnerText, System.Globalization.CultureInfo.InvariantCulture );
		mapid = task.SelectSingleNode( "mapid" ).InnerText;
		xpos = int.Parse( task.SelectSingleNode( "xpos" ).InnerText );
		ypos = int.Parse( task.SelectSingleNode( "ypos" ).InnerText );
		level = int.Parse( task.SelectSingleNode( "level" ).InnerText );
		attends = int.Parse( task.SelectSingleNode( "attends" ).InnerText );
		bigmapid = task.SelectSingleNode( "bigmapid" ).InnerText;
	}

	public int id;
	public string ownerId;
	public string name;
	public int award;
	public DateTime createdTime;
	public string bigmapid;
	public int level;
	public string mapid;
	public int xpos;
	public int ypos;
	public int attends;
}
}
