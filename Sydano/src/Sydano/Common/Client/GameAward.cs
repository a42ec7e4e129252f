/*
 * Builds one reward from an XML element whose name picks the kind and whose text holds "id#count",
 * or only a count for money and material kinds. Each kind sets an image path, which the image
 * property loads afresh on every read.
 */
using System;
using System.Xml;

using UnityEngine;

namespace Sydano.Common.Client
{
public class GameAward
{
	public GameAward( XmlNode node )
	{
		name = node.Name;
		string s = node.InnerText;

		if ( "troop" == name )
		{
			string[] sa = s.Split( '#' );
			imagePath = "monsters/" + sa[0];
			id = int.Parse( sa[0] );
			num = int.Parse( sa[1] );
		}
		else if ( "tbox" == name )
		{
			string[] sa = s.Split( '#' );
			imagePath = "tbox/" + sa[0];
			id = int.Parse( sa[0] );
			num = int.Parse( sa[1] );
		}
		else if ( "card" == name )
		{
			string[] sa = s.Split( '#' );
			id = int.Parse( sa[0] );
			imagePath = "cards/" + sa[0];
			num = int.Parse( sa[1] );
		}
		else if ( "money" == name )
		{
			imagePath = "menus/diamond";
			num = int.Parse( s );
		}
		else if ( "hero" == name )
		{
			string[] sa = s.Split( '#' );
			imagePath = Globals.Me.ActiveHero.iconPic;
			id = int.Parse( sa[0] );
			num = int.Parse( sa[1] );
		}
		else if ( "cardpiece" == name )
		{
			string[] sa = s.Split( '#' );
			imagePath = "cards/" + sa[0];
			id = int.Parse( sa[0] );
			num = int.Parse( sa[1] );
		}
		else
		{
			// Any other name must match a MaterialType member, case ignored, or Enum.Parse throws;
			// the path uses the member's number, so value 3 gives materials/3.
			MaterialType t = (MaterialType)Enum.Parse( typeof( MaterialType ), name, true );
			num = int.Parse( s );
			imagePath = "materials/" + ((int)t).ToString();
		}
		
		return;
	}
	
	public Texture image
	{
		get
		{
			return (Texture)Globals.LoadResource( imagePath );
		}
	}
	
	public string name;
	string imagePath;
	public int id;
	public int num;
}
}
