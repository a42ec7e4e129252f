/*
 * Models one combatant in a turn-based card battle: base stats, a troop whose count is its HP,
 * armed armor and skill cards, timed commands and a status table. Derived stats add bonuses from
 * armor commands and active commands through GetAttributeDelta. ExecuteCard pays a card's cost,
 * merges in armor attack commands, picks targets per command and runs a clone on each living
 * target; ExecuteCommand returns CommandResult lists that ApplyCommandsResults routes to heroes by
 * Key. Each turn ExecuteStatusAttributeCmd counts down commands and statuses and ExecuteCDs
 * advances card cooldowns. ToString and the XML constructor round-trip the state, and Compare
 * ranks cards for play.
 */
using System;
using System.Collections;
using System.Security;
using System.Xml;

namespace Sydano.Common
{
	/// <summary>
	/// Also the IComparer for skill cards: Compare reads this hero's MagicPower, HP and baseHP, so
	/// the ranking depends on which hero sorts.
	/// </summary>
	public class CombatHero : IComparer
	{
		/// <summary>
		/// Used in Key only when chType is FortifiedPoint, in place of Id.
		/// </summary>
		public string mapid;
		public int xpos;
		public int ypos;
		/// <summary>
		/// The XML constructor reads this with int.Parse and Init casts hero.id to int, so only
		/// int-range values load.
		/// </summary>
		public long Id;
		public string ownerId;
		public string ownerName;
		protected int raceId;
		public string picurl;
		public string name;
		public string combatId;
		/// <summary>
		/// The XML constructor creates this from seed. Every random check (possibility, damage
		/// spread, miss, reflect, transfer, reduce) draws from it, so the order of those calls
		/// decides which value each check gets.
		/// </summary>
		protected CSRandom rnd;
		protected int seed;
		public CombatHeroType chType;
		public CombatRole Role;
		public CombatType combatType;

		public bool IsReadyStart = false;

		protected int strength = 0;
		protected int intelligence = 0;
		protected int agile = 0;
		protected int luck = 0;

		public int MagicPower = 0;
		public int baseHP = 0;
		/// <summary>
		/// troop.num is the HP. HP, ToString and Damage2DeltaHP read it without a null check, so
		/// every constructor path must set it.
		/// </summary>
		public Monster troop = null;
		public int TalentMask = 0;
		/// <summary>
		/// Maps each active HeroStatus to the Command that applied it, so a hero holds at most one
		/// entry per status. The command's executeTurns is its remaining life and its fromHero is
		/// its source.
		/// </summary>
		public Hashtable hashHeroStatus = new Hashtable( );
		/// <summary>
		/// Commands being counted down: delayed ones stored by ExecuteCommand, Each-mode ones
		/// re-added by ApplyCommandResult, and attribute commands from its default branch.
		/// GetAttributeDelta reads them as bonuses until ExecuteAttributes removes them.
		/// </summary>
		protected ArrayList arrayCmds = new ArrayList(  );
		/// <summary>
		/// Rebuilt only by InitArmorCmds from armed armor cards; it holds the cards' own Command
		/// objects, not copies.
		/// </summary>
		protected ArrayList arrayArmorCmds = new ArrayList(  );

		public int Exp = 0;
		public int Rank = 0;
		public bool bMainHero							= false;
		protected ArrayList armorCards = new ArrayList(  );
		/// <summary>
		/// ExecuteCDs raises turnsOfNotUse on each of these every turn, and Compare reads that
		/// against cd.
		/// </summary>
		public ArrayList skillCards = new ArrayList(  );
		
		/// <summary>
		/// Set only through SetAutoFight, which forces it true for types other than Hero and City.
		/// </summary>
		private bool bAutoFight = false;
		protected bool bQuit = false;

		public string cardPic
		{
			// Hero pictures sit under a folder with /card and /icon variants; other types use
			// picurl as a single image.
			get
			{
				if ( chType == CombatHeroType.Hero )
					return picurl + "/card";
				
				return picurl;
			}
		}

		public string iconPic
		{
			get
			{
				if ( chType == CombatHeroType.Hero )
					return picurl + "/icon";
				
				return picurl;
			}
		}

		public string Key
		{
			// Identifies a combatant in CommandResult.targetKey and in GetHeroByKey. A hero with
			// Id 42 gives "Hero_42"; a fortified point uses its map id, so two points on one map
			// would share a key.
			get
			{
				if ( chType == CombatHeroType.FortifiedPoint )
					return chType.ToString() + "_" + mapid;
				else
					return chType.ToString() + "_" + Id.ToString();
			}
		}


/////////////////////////////////////////////
// Attributes
/////////////////////////////////////////////
		public int  Strength
		{
			// Each base stat is the raw value plus GetAttributeDelta for its field. With strength
			// 20, an armor command of int 5 and an active command of float 0.1, the delta is 5 +
			// (int)(25 * 0.1) = 7, so Strength is 27.
			get
			{
				return strength + GetAttributeDelta( strength, CommandField.Strength );
			}
		}
		public int  Intelligence
		{
			get
			{
				return intelligence + GetAttributeDelta( intelligence, CommandField.Intelligence );
			}
		}
		public int  Agile
		{
			get
			{
				return agile + GetAttributeDelta( agile, CommandField.Agile );
			}
		}
		public int  Luck
		{
			get
			{ 
				return luck + GetAttributeDelta( luck, CommandField.Luck );
			}
		}

		/////////////////////////////////////////////
		// Attributes
		/////////////////////////////////////////////
		public int PhysicalAttack
		{
			// Starts from the boosted Strength, adds the troop's attack, then applies
			// PhysicalAttack bonuses on that sum. Strength bonuses therefore also raise physical
			// attack.
			get
			{
				int fPA = Strength;

				if ( troop != null )
					fPA += troop.PhysicalAttack;

				return fPA + GetAttributeDelta( fPA, CommandField.PhysicalAttack );
			}
		}

		public int PhysicalDefend
		{
			get
			{
				// Defence comes only from the troop and its bonuses; it stays 0 without a troop.
				int fPD = 0;

				if ( troop != null )
					fPD += troop.PhysicalDefend;

				return fPD + GetAttributeDelta( fPD, CommandField.PhysicalDefend );
			}
		}

		public int MagicAttack
		{
			get
			{
				int fMA = Intelligence;

				if ( troop != null )
					fMA += troop.MagicAttack;

				return fMA + GetAttributeDelta( fMA, CommandField.MagicAttack );
			}
		}

		public int MagicDefend
		{
			get
			{
				int fMD = 0;

				if ( troop != null )
					fMD += troop.MagicDefend;

				return fMD + GetAttributeDelta( fMD, CommandField.MagicDefend );
			}
		}
		
		public int MaxMagicPower
		{
			get
			{
				// Monsters and magic materials get a fixed cap of 9999. Other types get
				// Intelligence * 10 + 50 plus bonuses, so Intelligence 12 gives 170.
				if ( chType == CombatHeroType.Monster || chType == CombatHeroType.MagicMaterial )
					return 9999;

				int fMMP = Intelligence * 10 + 50;

				return fMMP + GetAttributeDelta( fMMP, CommandField.MaxMagicPower );
			}
		}

		public int Speed
		{
			get
			{
				int fSpeed = Agile;

				return fSpeed + GetAttributeDelta( fSpeed, CommandField.Speed );
			}
		}

		// HitMissRate, StrongHitRate, ExtraBenefitRate can not be calced by base property value
		public float HitMissRate
		{
			// Each point of Agile adds 0.005, so Agile 40 gives 0.2 before float bonuses. The sum
			// is capped at 1 but not floored at 0.
			get
			{
				float fHitMissRate = Agile * 0.005f;

				fHitMissRate += GetAttributeDelta( CommandField.HitMissRate );

				return fHitMissRate > 1.0f ? 1 : fHitMissRate;
			}
		}

		public float StrongHitRate
		{
			get
			{
				// Luck * 0.005 plus float bonuses, capped at 1; Luck 50 gives 0.25.
				float fStrongHitRate = Luck * 0.005f;

				fStrongHitRate += GetAttributeDelta( CommandField.StrongHitRate );

				return fStrongHitRate > 1.0f ? 1 : fStrongHitRate;
			}
		}

		public float ExtraBenefitRate
		{
			get
			{
				// Luck * 0.001 plus float bonuses, capped at 1; Luck 50 gives 0.05.
				float fExtraBenefitRate = Luck * 0.001f;

				fExtraBenefitRate += GetAttributeDelta( CommandField.ExtraBenefitRate );

				return fExtraBenefitRate > 1.0f ? 1 : fExtraBenefitRate;
			}
		}

		/// <summary>
		/// Sums only Single-valued commands whose field matches, from armor commands first and then
		/// active ones, each under its list's lock. Int-valued commands for the same field are
		/// ignored here.
		/// </summary>
		private float GetAttributeDelta( CommandField cf )
		{
			float fDelta = 0;

			lock ( arrayArmorCmds.SyncRoot )
			{
				for ( int i = 0; i < arrayArmorCmds.Count; i++ )
				{
					Command cmd = (Command)arrayArmorCmds[i];

					if ( cmd.cmdField == cf )
					{
						// bouns as float value directly
						if ( cmd.cmdValue.GetType() == typeof( Single ) )
							fDelta += (Single)cmd.cmdValue;
					}
				}
			}

			lock ( arrayCmds.SyncRoot )
			{
				for ( int i = 0; i < arrayCmds.Count; i++ )
				{
					Command cmd = (Command)arrayCmds[i];

					if ( cmd.cmdField == cf )
					{
						// bouns as float value directly
						if ( cmd.cmdValue.GetType() == typeof( Single ) )
							fDelta += (Single)cmd.cmdValue;
					}
				}
			}

			return fDelta;
		}

		/// <summary>
		/// An Int32 value adds directly. Any other value is unboxed as Single, so it must be a
		/// float, and it scales the base plus the delta so far. Order therefore matters: base 100
		/// with +10 then 0.2 gives 10 + (int)(110 * 0.2) = 32; with 0.2 first it gives 20 + 10 =
		/// 30.
		/// </summary>
		private int GetAttributeDelta( int baseValue, CommandField cf )
		{
			int fDelta = 0;

			lock ( arrayArmorCmds.SyncRoot )
			{
				for ( int i = 0; i < arrayArmorCmds.Count; i++ )
				{
					Command cmd = (Command)arrayArmorCmds[i];

					if ( cmd.cmdField == cf )
					{
						// bouns as int value directly
						if ( cmd.cmdValue.GetType() == typeof( Int32 ) )
							fDelta += (Int32)cmd.cmdValue;
						else
							fDelta += (int)( (baseValue + fDelta) * (Single)cmd.cmdValue );
					}
				}
			}

			lock ( arrayCmds.SyncRoot )
			{
				for ( int i = 0; i < arrayCmds.Count; i++ )
				{
					Command cmd = (Command)arrayCmds[i];

					if ( cmd.cmdField == cf )
					{
						// bouns as int value directly
						if ( cmd.cmdValue.GetType() == typeof( Int32 ) )
							fDelta += (Int32)cmd.cmdValue;
						else
							fDelta += (int)( (baseValue + fDelta) * (Single)cmd.cmdValue );
					}
				}
			}

			return fDelta;
		}
		///// end of attributes

		public int HP
		{
			// Reads and writes troop.num. The setter clamps at MaxHP only, so damage can leave HP
			// below zero.
			get
			{
				return troop.num;
			}
			set
			{
				troop.num = value;

				if ( troop.num > MaxHP )
					troop.num = MaxHP;
			}
		}

		public int MaxHP
		{
			get
			{
				// Outside Compete mode the cap comes from the hero level. In Compete mode it is
				// fixed: 5000 for Zhugong and 4000 for every other role.
				if ( ! ( combatType == CombatType.Compete ) )
					return Hero.Level2MaxHP( Level );

				// 对战模式
				if ( Role == CombatRole.Zhugong )
					return 5000;

				return 4000;
			}
		}

		public int Level
		{
			get
			{
				return Hero.Exp2Level( Exp );
			}
		}

		public bool IsQuit
		{
			get
			{
				// Monsters and magic materials always count as quit, whatever bQuit holds.
				if ( bQuit || chType == CombatHeroType.MagicMaterial
						|| chType == CombatHeroType.Monster )

					return true;
				
				return false;
			}
		}

		public bool AutoFight
		{
			get
			{
				// True for any quit hero, any non-player type, or when bAutoFight is set.
				if ( IsQuit || bAutoFight || chType == CombatHeroType.MagicMaterial
					|| chType == CombatHeroType.Monster )

					return true;

				return false;
			}
		}
		
		public override string ToString()
		{
			// Builds the XML that the string constructor parses. It writes raw base stats, not
			// derived ones, so a reloaded hero rebuilds its bonuses from the cards, and enums are
			// written as ints.
			string info = "";

			info += "<combathero>";
			info += "<seed>" + seed + "</seed>";
			info += "<id>" + Id + "</id>";
			// Escaped because names are free text; the constructor reads InnerText, which returns
			// the unescaped name.
			info += "<name>" + SecurityElement.Escape( name ) + "</name>";
			info += "<ismain>" + bMainHero + "</ismain>";
			info += "<ownerid>" + ownerId + "</ownerid>";
			info += "<ownername>" + SecurityElement.Escape( ownerName ) + "</ownername>";
			info += "<imgpath>" + picurl + "</imgpath>";
			info += "<herotype>" + (int)chType + "</herotype>";
			info += "<combatrole>" + (int)Role + "</combatrole>";
			info += "<combatid>" + combatId + "</combatid>";
			info += "<combattype>" + (int)combatType + "</combattype>";
			info += "<strength>" + strength + "</strength>";
			info += "<intelligence>" + intelligence + "</intelligence>";
			info += "<agile>" + agile + "</agile>";
			info += "<luck>" + luck + "</luck>";
			info += "<magicpower>" + MagicPower + "</magicpower>";
			info += "<rank>" + Rank + "</rank>";
			info += "<exp>" + Exp + "</exp>";
			info += "<basehp>" + baseHP + "</basehp>";
			info += "<hp>" + troop.num + "</hp>";
			info += "<isready>" + IsReadyStart.ToString() + "</isready>";
			info += "<trooptype>" + troop.monid + "</trooptype>";
			info += "<talentmask>" + TalentMask + "</talentmask>";
			info += "<raceid>" + raceId + "</raceid>";
			// PutArmorCards reads these back through the combathero/cards/card path.
			info += "<cards>" + GetArmorCards() + "</cards>";

			info += "</combathero>";

			return info;
		}

		/// <summary>
		/// Rebuilds a hero from ToString output. Each listed element must exist: SelectSingleNode
		/// returns null for a missing one, and .InnerText then throws, as does a failed Parse.
		/// </summary>
		public CombatHero( string xml )
			: this()
		{
			XmlDocument doc = new XmlDocument();

			// With no resolver, LoadXml does not fetch external DTDs or entities.
			doc.XmlResolver = null;
			doc.LoadXml( xml );

			Id = int.Parse( doc.SelectSingleNode("combathero/id").InnerText );
			seed = int.Parse( doc.SelectSingleNode("combathero/seed").InnerText );
			// rnd is seeded here from the stored seed.
			rnd = new CSRandom( seed );
			name = doc.SelectSingleNode("combathero/name").InnerText;
			bMainHero = bool.Parse( doc.SelectSingleNode("combathero/ismain").InnerText );
			ownerId = doc.SelectSingleNode("combathero/ownerid").InnerText;
			ownerName = doc.SelectSingleNode("combathero/ownername").InnerText;
			picurl = doc.SelectSingleNode("combathero/imgpath").InnerText;
			chType = (CombatHeroType)int.Parse( doc.SelectSingleNode("combathero/herotype").InnerText );
			Role = (CombatRole)int.Parse( doc.SelectSingleNode("combathero/combatrole").InnerText );
			combatType = (CombatType)int.Parse( doc.SelectSingleNode("combathero/combattype").InnerText );
			combatId = doc.SelectSingleNode("combathero/combatid").InnerText;

			raceId = int.Parse( doc.SelectSingleNode("combathero/raceid").InnerText );
			strength = int.Parse( doc.SelectSingleNode("combathero/strength").InnerText );
			intelligence = int.Parse( doc.SelectSingleNode("combathero/intelligence").InnerText );
			luck = int.Parse( doc.SelectSingleNode("combathero/luck").InnerText );
			agile = int.Parse( doc.SelectSingleNode("combathero/agile").InnerText );
			MagicPower = int.Parse( doc.SelectSingleNode("combathero/magicpower").InnerText );
			IsReadyStart = bool.Parse( doc.SelectSingleNode("combathero/isready").InnerText );

			int hp = int.Parse( doc.SelectSingleNode("combathero/hp").InnerText );
			// The troop is recreated from its monster type with the saved HP as its count.
			troop = Monster.Create( int.Parse( doc.SelectSingleNode("combathero/trooptype").InnerText ), hp );
			baseHP = int.Parse( doc.SelectSingleNode("combathero/basehp").InnerText );
			TalentMask = int.Parse( doc.SelectSingleNode("combathero/talentmask").InnerText );
			Exp = int.Parse( doc.SelectSingleNode("combathero/exp").InnerText );
			Rank = int.Parse( doc.SelectSingleNode("combathero/rank").InnerText );

			// Only armor cards are restored here, and skillCards stays empty.
			PutArmorCards( doc.SelectNodes("combathero/cards/card") );
		}

		/// <summary>
		/// Concatenates each armor card's own XML; an empty list gives an empty cards element.
		/// </summary>
		private string GetArmorCards()
		{
			string info = "";

			for ( int i = 0; i < armorCards.Count; i++ )
			{
				Card c = (Card)armorCards[i];

				info += c.ToString();
			}

			return info;
		}

		/// <summary>
		/// Keeps every Armor card from the XML whether armed or not. InitArmorCmds then takes
		/// commands only from cards with armed above 0.
		/// </summary>
		private void PutArmorCards( XmlNodeList nodes )
		{
			armorCards.Clear();

			Card c;

			foreach ( XmlNode node in nodes )
			{
				c = new Card( node.OuterXml );

				if ( c.cardType == CardType.Armor )
					armorCards.Add( c );
			}

			InitArmorCmds();
		}

		/// <summary>
		/// Cards with armed 0 are skipped, and types other than Armor and Skill are dropped. Both
		/// lists are cleared first, so this replaces the loadout rather than adding to it.
		/// </summary>
		protected void InitHeroArmorSkillCards( ArrayList cards )
		{
			armorCards.Clear();
			skillCards.Clear();

			for ( int i = 0; i < cards.Count; i++ )
			{
				Card oneCard = (Card)cards[i];

				if ( oneCard.armed == 0 )
					continue;

				if ( oneCard.cardType == CardType.Armor )
				{
					armorCards.Add( oneCard );
				}
				else if ( oneCard.cardType == CardType.Skill )
				{
					skillCards.Add( oneCard );
				}
			}
			
			InitArmorCmds();
		}

		/// <summary>
		/// Must run after armorCards changes, since GetAttributeDelta and GetArmorAttackCmds read
		/// only this flattened list. AddRange adds references, so the card's own Command objects
		/// are shared here.
		/// </summary>
		protected void InitArmorCmds()
		{
			arrayArmorCmds.Clear();

			for ( int i = 0; i < armorCards.Count; i++ )
			{
				Card oneCard = (Card)armorCards[i];

				if ( oneCard.armed > 0 )
				{
					arrayArmorCmds.AddRange( oneCard.arrayCommands );
				}
			}
		}

		public CombatHero()
		{
		}

		public CombatHero( Hero hero )
			: this()
		{
			// Init must run first so MaxHP and the card lists start from the hero's data.
			Init( hero );

			// card pack initialization
			InitHeroArmorSkillCards( hero.CardsInHeroPacket );
		}

		protected void Init( Hero hero )
		{
			// Copies the stored hero into combat form. The order matters: baseHP is taken from
			// MaxHP, which depends on chType, Exp and combatType at that moment, and it is not
			// recomputed later.
			Id = (int)hero.id;
			ownerId = hero.ownerid;
			ownerName = hero.ownerName;
			chType = CombatHeroType.Hero;
			// Player heroes and other heroes use different picture folders, keyed by typeid.
			picurl = hero.bPlayer ? "heros/players/" + hero.typeid :
							"heros/" + hero.typeid;
			name = hero.name;
			bMainHero = hero.bMainHero;
			raceId = (int)hero.raceId;
			strength = hero.strength;
			intelligence = hero.intelligence;
			agile = hero.agile;
			luck = hero.luck;
			Exp = hero.exp;
			MagicPower = hero.magicPower;

			// A hero without a troop gets Monster.Create(10, 0), so troop is never null and HP
			// starts at 0.
			if ( hero.Troop != null )
				troop = Monster.Create( hero.Troop.monid, hero.Troop.num );
			else
				troop = Monster.Create( 10, 0 );

			baseHP = MaxHP;
			Rank = hero.rank;
			mapid = hero.mapid;
			xpos = hero.xpos;
			ypos = hero.ypos;
		}

		public void SetAutoFight( bool bAuto )
		{
			// Only Hero and City combatants can turn auto fight off; any other type is forced to
			// true.
			if ( chType == CombatHeroType.Hero ||
					chType == CombatHeroType.City )
			{
				bAutoFight = bAuto;
			}
			else
				bAutoFight = true;
		}

		public ArrayList GetOthers( ArrayList targets )
		{
			// Filters by ownerId, so this hero and every hero of the same owner are left out
			// whatever their role.
			ArrayList al = new ArrayList();

			for ( int i = 0; i < targets.Count; i++ )
			{
				CombatHero p = (CombatHero)targets[i];

				if ( p.ownerId != this.ownerId )
				{
					al.Add( p );
				}
			}

			return al;
		}

		public bool IsEnemy( CombatHero ch )
		{
			// In Compete mode everyone, including this hero, is an enemy. Otherwise Zhugong and
			// Zhongchen are allies, Neijian and Fanzhei are allies, and equal roles are allies, so
			// a hero is its own friend.
			CombatRole myRole = this.Role;
			CombatRole hisRole = ch.Role;

			if ( this.combatType == CombatType.Compete )
			{
				// 对战就是全体都是敌人
				return true;
			}
			else
			{
				// 战斗就是us = me + copy_of_me + guanying
				// they = others
				if ( ( hisRole == CombatRole.Zhugong
					  && myRole == CombatRole.Zhongchen )
					|| ( myRole == CombatRole.Zhugong
						&& hisRole == CombatRole.Zhongchen )
					|| ( myRole == CombatRole.Neijian
						&& hisRole == CombatRole.Fanzhei )
					|| ( hisRole == CombatRole.Neijian
						&& myRole == CombatRole.Fanzhei )
					|| ( myRole == hisRole ) )
				{
					return false;
				}
			}
			
			return true;
		}

		public ArrayList GetEnemies( ArrayList targets )
		{
			// GetEnemies and GetFriends split the list by IsEnemy, so together they hold every
			// entry exactly once.
			ArrayList al = new ArrayList();

			for ( int i = 0; i < targets.Count; i++ )
			{
				CombatHero p = (CombatHero)targets[i];

				if ( IsEnemy( p ) )
				{
					al.Add( p );
				}
			}

			return al;
		}

		public ArrayList GetFriends( ArrayList targets )
		{
			ArrayList al = new ArrayList();

			for ( int i = 0; i < targets.Count; i++ )
			{
				CombatHero p = (CombatHero)targets[i];

				if ( ! IsEnemy( p ) )
				{
					al.Add( p );
				}
			}

			return al;
		}

		private CombatHero GetAnyExceptMe( ArrayList targets )
		{
			// Returns the first hero of another owner in list order, or null when there is none.
			for ( int i = 0; i < targets.Count; i++ )
			{
				CombatHero p = (CombatHero)targets[i];

				// one who is not me is found
				if ( p.ownerId != this.ownerId )
				{
					return p;
				}
			}

			return null;
		}

		public ArrayList GetCmdTargets( CombatHero ch, ArrayList all, CommandTarget cmdTarget )
		{
			// ch is used only for Any; when it is null, the first other-owner hero is chosen. The
			// list is never null but may be empty, and All and Friends can include this hero.
			ArrayList al = new ArrayList();

			switch ( cmdTarget )
			{
				case CommandTarget.All:
					al.AddRange( all );

					break;

				case CommandTarget.Any:
					if ( ch != null )
						al.Add( ch );
					else
						al.Add( GetAnyExceptMe( all ) );

					break;

				case CommandTarget.Friends:
					al.AddRange( GetFriends( all ) );

					break;

				case CommandTarget.Enemies:
					al.AddRange( GetEnemies( all ) );

					break;

				case CommandTarget.Me:
					al.Add( this );

					break;

				case CommandTarget.Others:
					al.AddRange( GetOthers( all ) );

					break;
			}

			return al;
		}

		private ArrayList ExecuteAttributes()
		{
			// Runs once per turn over arrayCmds. A command first spends its afterTurns, then loses
			// one executeTurn per pass and expires on reaching 0. With afterTurns 1 and
			// executeTurns 3: turn 1 only waits, turns 2 and 3 repeat it if Each, and turn 4
			// expires it.
			ArrayList results = new ArrayList();

			ArrayList al = new ArrayList();
			CommandResult cr;

			for ( int i = 0; i < arrayCmds.Count; i++ )
			{
				Command cmd = (Command)arrayCmds[i];

				if ( cmd.afterTurns > 0 )
				{
					// Waiting commands do not count down executeTurns while delayed.
					cmd.afterTurns--;
					continue;
				}

				cmd.executeTurns--;

				if ( cmd.executeTurns == 0 )
				{
					// Expired commands are gathered and removed after the loop, because removing
					// inside the indexed loop would skip the next entry. Removal also ends the
					// bonus that GetAttributeDelta reads from this list.
					al.Add( cmd );

					cr = new CommandResult( cmd );
					cr.commandField = cmd.cmdField;
					cr.commandValue = cmd.cmdValue;
					cr.targetKey = this.Key;
					cr.effect = cmd.effect;
					cr.type = ResultType.Expired;
					results.Add( cr );
				}
				else
					if ( cmd.cmdMode == CommandMode.Each )
					{
						// The repeat runs as a Once copy so ApplyCommandResult does not add it
						// back to arrayCmds, while the original stays here for the next turn.
						Command copy = cmd.Clone();

						copy.cmdMode = CommandMode.Once;
						copy.executeTurns = cmd.executeTurns;
						results.AddRange( ExecuteCommand( copy ) );
					}
			}

			for ( int i = 0; i < al.Count; i++ )
				arrayCmds.Remove( al[i] );

			al.Clear();

			return results;
		}

		private ArrayList ExecuteStatuses()
		{
			// Counts down every status command and expires it once executeTurns drops below 0, one
			// pass later than attribute commands. A status with executeTurns 2 survives two passes
			// and is removed on the third.
			ArrayList results = new ArrayList();

			ArrayList al = new ArrayList();
			CommandResult cr;
			Command cmd;
			HeroStatus hs;

			lock ( hashHeroStatus.SyncRoot )
			{
				foreach ( DictionaryEntry de in hashHeroStatus )
				{
					cmd = (Command)de.Value;
					hs = (HeroStatus)de.Key;

					cmd.executeTurns--;
					
					if ( cmd.executeTurns < 0 )
					{
						// Expired keys are removed in a second loop, because changing a Hashtable
						// inside its foreach throws InvalidOperationException.
						al.Add( hs );

						cr = new CommandResult( cmd );
						cr.commandField = CommandField.Status;
						cr.commandValue = false;
						cr.status = hs;
						// cmd.fromHero must be set on every stored status command, since its key
						// is read here.
						cr.info = cmd.fromHero.Key;
						cr.targetKey = this.Key;
						cr.effect = cmd.effect;
						cr.type = ResultType.Expired;
						cr.referencedCmd = cmd;

						Utils.WriteLog( "status is removed: " + cr.ToString(), LogLevel.Info );

						results.Add( cr );
					}
					else
					{
						// bood flow & status action;
						if ( hs == HeroStatus.BloodFlow || hs == HeroStatus.Poison )
						{
							// Each live pass of BloodFlow or Poison costs HP, including the pass
							// in which the status is added if that runs before expiry.
							results.AddRange( ExecuteBloodPoisonStatus( hs, cmd ) );
						}
					}
				}
			}

			lock ( hashHeroStatus.SyncRoot )
			{
				for ( int i = 0; i < al.Count; i++ )
					hashHeroStatus.Remove( al[i] );
			}

			return results;
		}

		private ArrayList ExecuteBloodPoisonStatus( HeroStatus hs, Command cmd )
		{
			ArrayList results = new ArrayList();

			// Loses 10% of baseHP per turn: baseHP 800 gives -80. The value is an int, so
			// ApplyCommandResult subtracts it directly. No referencedCmd is set, so nothing is
			// re-queued.
			CommandResult cr = new CommandResult( cmd );
			cr.commandField = CommandField.HP;
			cr.commandValue = (int)( -0.1f * this.baseHP );
			cr.status = hs;
			cr.info = cmd.fromHero.Key;
			cr.targetKey = this.Key;
			cr.effect = cmd.effect;
			cr.type = ResultType.Success;
			results.Add( cr );

			return results;
		}

		public void ExecuteCDs()
		{
			// Compare treats a card as ready when turnsOfNotUse minus cd is 0 or more.
			for ( int i = 0; i < skillCards.Count; i++ )
			{
				Card c = (Card)skillCards[i];
				
				c.turnsOfNotUse += 1;
			}
		}

		public void ExecuteStatusAttributeCmd()
		{
			// Attributes run before statuses, so a bonus expiring this turn is gone before status
			// damage. Only results keyed to this hero are applied; results for other heroes from
			// repeated commands are dropped here.
			ArrayList results = new ArrayList();

			// exe attribute
			results.AddRange( ExecuteAttributes() );

			// exe status
			results.AddRange( ExecuteStatuses() );

			for ( int i = 0; i < results.Count; i++ )
			{
				CommandResult cr = (CommandResult)results[i];
				
				// These result types carry no change to apply, so they are skipped, the same list
				// that ApplyCommandsResults skips.
				if ( cr.type == ResultType.NotPossible
						||
						cr.type == ResultType.Expired
						||
						cr.type == ResultType.RunLater
						||
						cr.type == ResultType.ImmuneDeath )
				{
					continue;
				}
				
				if ( cr.targetKey == this.Key )
				{
					ApplyCommandResult( cr );
				}
			}
		}

		private bool CanBeStatus( HeroStatus hs, out CommandResult result )
		{
			// Only UnBloodPoison is checked: it blocks BloodFlow and Poison and yields an Immune
			// result. Any other status passes.
			result = new CommandResult( null );
			result.type = ResultType.Success;

			if ( hashHeroStatus.ContainsKey( HeroStatus.UnBloodPoison )
				&& ( hs == HeroStatus.BloodFlow || hs == HeroStatus.Poison ) )
			{
				result.type = ResultType.Immune;
				result.effect = CommandEffect.Normal;
				result.commandValue = true;
				result.commandField = CommandField.Status;
				result.status = hs;
				result.info = "";
				result.targetKey = this.Key;

				return false;
			}

			return true;
		}

		// 0.0
		private bool CanBeAttacked( Command cmd, out CommandResult result )
		{
			// The result starts as Success with the command's own field and value. Checks run in
			// order: field must be Damage, then the miss roll, then immunities. The miss roll
			// draws from rnd before the immunity checks, so it consumes a value even on an immune
			// target.
			result = new CommandResult( cmd );
			result.targetKey = this.Key;
			result.commandField = cmd.cmdField;
			result.commandValue = cmd.cmdValue;
			// cmdType is cast to HeroStatus only so the result carries it; it holds an AttackType.
			result.status = (HeroStatus)cmd.cmdType;	// only for result
			result.type = ResultType.Success;

			if ( cmd.cmdField != CommandField.Damage )
			{
				Utils.WriteLog( "CanBeAttacked: the command is not targetd to damage field", LogLevel.Error );
				result.type = ResultType.NotPossible;

				return false;
			}

			double dHitRnd = rnd.NextDouble();
			AttackType at = (AttackType)cmd.cmdType;

			// HitMissRate 0.2 makes the attack miss when the draw is below 0.2.
			if ( this.HitMissRate > dHitRnd )
			{
				result.type = ResultType.HitMiss;
				result.commandField = CommandField.HP;
				result.commandValue = 0;
				return false;
			}

			if ( at == AttackType.Magic )
			{
				if ( hashHeroStatus.ContainsKey( HeroStatus.ImmuneMagicAttack ) )
				{
					result.type = ResultType.Immune;
					return false;
				}
			}

			if ( at == AttackType.Intelligence || at == AttackType.Magic ||
				at == AttackType.Assassinate || at == AttackType.Physical )
			{
				// magic intelligence assssinate physical
				if ( ( hashHeroStatus.ContainsKey( HeroStatus.Hidden ) || hashHeroStatus.ContainsKey( HeroStatus.Runaway ) ) )
				{
					result.type = ResultType.Immune;
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Has an empty body; callers pass the method name and the draw it made.
		/// </summary>
		protected void dumpRnd( string method, double val )
		{
		}

		// 0.0
		private ArrayList HandleStatusCommand( Command cmd )
		{
			ArrayList results = new ArrayList();

			// The draw happens before the immunity check, so the random sequence advances even
			// when the status is blocked.
			double dRnd = rnd.NextDouble();

			dumpRnd( "HandleStatusCommand", dRnd );

			HeroStatus hs = (HeroStatus)cmd.cmdType;
			CommandResult cr;

			// The Immune result from CanBeStatus is returned as is; ApplyCommandResult ignores it.
			if ( ! CanBeStatus( hs, out cr ) )
			{
				cr.referencedCmd = cmd;
				results.Add( cr );
				return results;
			}

			cr = new CommandResult( cmd );
			cr.type = ResultType.Success;
			cr.targetKey = this.Key;
			cr.effect = cmd.effect;
			cr.commandField = cmd.cmdField;
			cr.commandValue = cmd.cmdValue;
			cr.status = hs;
			cr.info = cmd.fromHero.Key;
			cr.referencedCmd = cmd;
			results.Add( cr );

			// Status commands must carry a bool value, since ApplyCommandResult reads it as add
			// (true) or remove (false).
			bool bAdd = (bool)cmd.cmdValue;

			// cmdPosibility 0.3 with a draw of 0.5 gives NotPossible, and the status is not
			// applied.
			if ( cmd.cmdPosibility < dRnd )
			{
				cr.type = ResultType.NotPossible;
				return results;
			}

			return results;
		}

		/// <summary>
		/// Only Int32 values produce damage: cmdValue is the minimum and cmdRange, unboxed as int,
		/// the maximum. Min 10, max 20 and a draw of 0.37 give 10 + (int)3.7 = 13. Any other value
		/// gives 0 and draws nothing.
		/// </summary>
		private int GetRealDamage( Command cmd )
		{
			int damage = 0;

			if ( cmd.cmdField != CommandField.Damage )
				return 0;

			if ( cmd.cmdValue.GetType() == typeof( Int32 ) )
			{
				int minDamage = (int)cmd.cmdValue;
				int maxDamage = (int)cmd.cmdRange, rand;

				double dRnd = rnd.NextDouble();

				dumpRnd( "GetRealDamage", dRnd );

				rand = (int)( ( maxDamage - minDamage ) * dRnd );

				damage = minDamage + rand;
			}

			return damage;
		}

		// 0.0
		private ArrayList HandleDamageCommand( Command cmd )
		{
			// Draws in a fixed order: possibility, damage spread, the miss roll in CanBeAttacked,
			// then one draw for reflect, transfer or reduce. Reordering these calls shifts every
			// later outcome.
			ArrayList results = new ArrayList();

			double dRnd = rnd.NextDouble();

			dumpRnd( "HandleDamageCommand", dRnd );

			int damage = GetRealDamage( cmd );

			CommandResult cr;

			// The CanBeAttacked result (miss, immune or wrong field) is returned alone, so no HP
			// change happens.
			if ( ! CanBeAttacked( cmd, out cr ) )
			{
				results.Add( cr );
				return results;
			}

			cr = new CommandResult( cmd );
			cr.type = ResultType.Success;
			cr.targetKey = this.Key;
			cr.effect = cmd.effect;
			cr.commandField = cmd.cmdField;
			cr.commandValue = cmd.cmdValue;
			results.Add( cr );

			// A failed possibility roll still reports as NotPossible, which every applier skips.
			if ( dRnd > cmd.cmdPosibility )
			{
				cr.type = ResultType.NotPossible;
				return results;
			}

			// From here the result is an HP change; its value is set to -deltaHP at the end.
			cr.commandField = CommandField.HP;

			// deltaHP is the positive HP loss, already capped at this hero's HP.
			int deltaHP = Damage2DeltaHP( (AttackType)cmd.cmdType, damage, cmd.fromHero, this );

			// A lethal hit on a hero with ImmuneDeathAttack is marked ImmuneDeath, which appliers
			// skip, so no HP is lost. Only one of the reflect, transfer and reduce branches below
			// can apply.
			if ( deltaHP >= this.HP && hashHeroStatus.ContainsKey( HeroStatus.ImmuneDeathAttack ) )
			{
				cr.type = ResultType.ImmuneDeath;
			}
			else
			{
				if ( ( ( (AttackType)cmd.cmdType == AttackType.Intelligence ) || ( (AttackType)cmd.cmdType == AttackType.Magic ) )
						&& hashHeroStatus.ContainsKey( HeroStatus.ReflectMagicAttack ) )
				{
					// The share sent back comes from cmdRange when it is a float, otherwise 1,
					// capped at 1. Damage 40 at 0.25 keeps 30 here and returns 10 to the attacker;
					// at 1 this hero keeps nothing.
					float fReflectRate = 0;

					if ( cmd.cmdRange.GetType() == typeof( float ) )
						fReflectRate = (float)cmd.cmdRange;
					else
						fReflectRate = 1;

					if ( fReflectRate > 1 ) fReflectRate = 1;

					cr.type = ResultType.Reflect;
					int damageMe = (int)( damage * ( 1 - fReflectRate ) );
					int damageOther = (int)( damage * ( fReflectRate ) );
					Command rs = (Command)hashHeroStatus[HeroStatus.ReflectMagicAttack];

					// If this draw exceeds cmdPosibility, the result is still typed Reflect but
					// the full deltaHP stays on this hero.
					dRnd = this.rnd.NextDouble();

					dumpRnd( "HandleDamageCommand->ReflectMagic", dRnd );

					if ( rs != null && dRnd <= cmd.cmdPosibility )
					{
						CombatHero otherCh = cmd.fromHero;

						CommandResult otherCr = new CommandResult( null );

						otherCr.commandField = CommandField.HP;
						// The roles are swapped so the returned share is scaled by this hero's
						// attack against the attacker's defence.
						otherCr.commandValue = -1 * Damage2DeltaHP( (AttackType)cmd.cmdType, damageOther, this, cmd.fromHero );
						otherCr.type = ResultType.Success; ;
						otherCr.targetKey = otherCh.Key;
						otherCr.effect = cmd.effect;

						results.Add( otherCr );

						deltaHP = damageMe > 0 ? Damage2DeltaHP( (AttackType)cmd.cmdType, damageMe, cmd.fromHero, this ) : 0;
					}
				}
				else if ( ( ( (AttackType)cmd.cmdType == AttackType.Assassinate )
							|| ( (AttackType)cmd.cmdType == AttackType.Physical ) )
							&& hashHeroStatus.ContainsKey( HeroStatus.ReflectPhysicalAttack ) )
				{
					float fReflectRate = 0;

					if ( cmd.cmdRange.GetType() == typeof( float ) )
						fReflectRate = (float)cmd.cmdRange;
					else
						fReflectRate = 1;

					if ( fReflectRate > 1 ) fReflectRate = 1;

					cr.type = ResultType.Reflect;
					int damageMe = (int)( damage * ( 1 - fReflectRate ) );
					int damageOther = (int)( damage * ( fReflectRate ) );
					Command rs = (Command)hashHeroStatus[HeroStatus.ReflectPhysicalAttack];

					dRnd = this.rnd.NextDouble();

					dumpRnd( "HandleDamageCommand->ReflectPhysical", dRnd );

					if ( rs != null && dRnd <= cmd.cmdPosibility )
					{
						CombatHero otherCh = cmd.fromHero;

						CommandResult otherCr = new CommandResult( null );

						otherCr.commandField = CommandField.HP;
						otherCr.commandValue = -1 * Damage2DeltaHP( (AttackType)cmd.cmdType, damageOther, this, cmd.fromHero );
						otherCr.type = ResultType.Success; ;
						otherCr.targetKey = otherCh.Key;
						otherCr.effect = cmd.effect;

						results.Add( otherCr );

						deltaHP = damageMe > 0 ? Damage2DeltaHP( (AttackType)cmd.cmdType, damageMe, cmd.fromHero, this ) : 0;
					}
				}
				else if ( hashHeroStatus.ContainsKey( HeroStatus.DamageTransfer ) )
				{
					// 伤害转移
					float fReflectRate = 0;

					if ( cmd.cmdRange.GetType() == typeof( float ) )
						fReflectRate = (float)cmd.cmdRange;
					else
						fReflectRate = 1;

					if ( fReflectRate > 1 ) fReflectRate = 1;

					// The moved share goes to rs.fromHero, the hero who placed DamageTransfer, not
					// to the attacker. The rate still comes from the attacking command's cmdRange.
					cr.type = ResultType.Transfer;
					int damageMe = (int)( damage * ( 1 - fReflectRate ) );
					int damageOther = (int)( damage * ( fReflectRate ) );
					Command rs = (Command)hashHeroStatus[HeroStatus.DamageTransfer];

					dRnd = this.rnd.NextDouble();

					dumpRnd( "HandleDamageCommand->DamageTransfer", dRnd );

					if ( rs != null && dRnd <= cmd.cmdPosibility )
					{
						// cmd和cr的targetkey和实际命涅资格被transfer的人不一样
						CombatHero otherCh = rs.fromHero;

						CommandResult otherCr = new CommandResult( null );

						otherCr.commandField = CommandField.HP;
						// The moved share is scaled with this hero as the source and the status
						// owner as the target.
						otherCr.commandValue = -1 * Damage2DeltaHP( (AttackType)cmd.cmdType, damageOther, this, otherCh );
						otherCr.type = ResultType.Success; ;
						otherCr.targetKey = otherCh.Key;
						otherCr.effect = cmd.effect;

						results.Add( otherCr );

						deltaHP = damageMe > 0 ? Damage2DeltaHP( (AttackType)cmd.cmdType, damageMe, cmd.fromHero, this ) : 0;
					}
				}
				else if ( hashHeroStatus.ContainsKey( HeroStatus.DamageReduce ) )
				{
					// 伤害减免
					Command rs = (Command)hashHeroStatus[HeroStatus.DamageReduce];

					// The rate comes from the DamageReduce status command, not from the attack.
					// Damage 50 at 0.4 leaves 30. If the draw fails, the full deltaHP stands, and
					// no result is made for anyone else.
					float fRate = 0;

					if ( rs.cmdRange.GetType() == typeof( float ) )
						fRate = (float)rs.cmdRange;
					else
						fRate = 1;

					if ( fRate > 1 ) fRate = 1;

					int damageMe = (int)( damage * ( 1 - fRate ) );

					dRnd = this.rnd.NextDouble();

					if ( dRnd <= cmd.cmdPosibility )
						deltaHP = damageMe > 0 ? Damage2DeltaHP( (AttackType)cmd.cmdType, damageMe, cmd.fromHero, this ) : 0;
				}
			}


			// fireflower barrier
			if ( ( deltaHP > 0 ) && hashHeroStatus.ContainsKey( HeroStatus.FireWallDefend ) )
			{
				CombatHero otherCh = cmd.fromHero;

				Command nc = new Command();

				nc.effect = CommandEffect.Firewall;
				nc.fromHero = this;
				nc.afterTurns = 0;
				nc.cmdField = CommandField.Damage;
				nc.cmdMode = CommandMode.Once;
				nc.cmdPosibility = 1.0f;
				nc.cmdTarget = CommandTarget.Any;
				nc.cmdType = AttackType.Magic;			// 魔法伤害
				nc.cmdValue = 10;
				nc.cmdRange = 20;
				nc.executeTurns = 1;

				results.AddRange( otherCh.ExecuteCommand( nc ) );
			}


			// Negative, so ApplyCommandResult lowers HP.
			cr.commandValue = -1 * deltaHP;

			return results;
		}

		// 0.0
		private ArrayList HandleAttributeCommand( Command cmd )
		{
			// Stat commands only roll for possibility; the value is applied later.
			// ApplyCommandResult's default branch adds cr.referencedCmd to arrayCmds, where
			// GetAttributeDelta reads it.
			ArrayList results = new ArrayList();

			CommandResult cr = new CommandResult( cmd );

			double dRnd = rnd.NextDouble();

			dumpRnd( "HandleAttributeCommand", dRnd );

			cr.type = ResultType.Success;
			cr.targetKey = this.Key;
			cr.effect = cmd.effect;
			cr.commandField = cmd.cmdField;
			cr.commandValue = cmd.cmdValue;

			results.Add( cr );

			if ( dRnd > cmd.cmdPosibility )
			{
				cr.type = ResultType.NotPossible;
				return results;
			}

			return results;
		}

		// 0.0
		private static int Damage2DeltaHP( AttackType atk, int damage, CombatHero fromHero, CombatHero toHero )
		{
			// Scales damage by the attacker's attack over the target's defence and the attacker's
			// HP over 100. Damage 15 from a hero with HP 200, MagicAttack 30 and a target with
			// MagicDefend 20 gives 15 * 2 * 1.5 = 45.
			int fP = 0;

			float fMA = (float)fromHero.MagicAttack / (float)toHero.MagicDefend;
			float fSA = (float)fromHero.PhysicalAttack / (float)toHero.PhysicalDefend;
			float fQ = fromHero.HP / 100f;

			if ( atk == AttackType.Magic )
			{
				fP = (int)( damage * fQ * fMA );
			}
			else if ( atk == AttackType.Physical )
			{
				fP = (int)( damage * fQ * fSA );
			}
			else if ( atk == AttackType.Intelligence )
			{
				// Intelligence and Assassinate ignore the passed damage: it becomes 5 times the
				// stat gap, or 5 when the attacker is not ahead. Intelligence 30 against 22 gives
				// 40.
				damage = fromHero.Intelligence > toHero.Intelligence ? ( fromHero.Intelligence - toHero.Intelligence ) * 5: 5; 

				fP = (int)( (float)fromHero.MagicAttack / (float)toHero.MagicDefend * damage * fromHero.HP / 100f );
			}
			else if ( atk == AttackType.Assassinate )
			{
				damage = fromHero.Agile > toHero.Agile ? (fromHero.Agile - toHero.Agile ) * 5 : 5;

				fP = (int)( (float)fromHero.PhysicalAttack / (float)toHero.PhysicalDefend * damage * fromHero.HP / 100f );
			}

			// A result of 0 or below, or an unlisted attack type, becomes 10, and the cap then
			// limits it to the target's HP.
			if ( ! ( fP > 0 ) )
			{
				fP = 10;
			}

			if ( fP > toHero.HP )
				fP = toHero.HP;

			return fP;
		}

		protected CombatHero GetHeroByKey( ArrayList heros, string key )
		{
			// Returns the first list match and falls back to this hero, so results keyed to the
			// caller apply even when it is missing from the list.
			for ( int i = 0; i < heros.Count; i++ )
			{
				CombatHero o = (CombatHero)heros[i];

				if ( o.Key == key )
					return o;
			}

			if ( this.Key == key )
				return this;

			return null;
		}

		// 0.0
		protected virtual void ApplyCommandResult( CommandResult cr )
		{
			// An Int32 HP value is added directly. A Single is a fraction of baseHP: 0.25 with
			// baseHP 800 adds 200, and the HP setter clamps at MaxHP. An Each-mode referenced
			// command is queued in arrayCmds so ExecuteAttributes repeats it.
			switch ( cr.commandField )
			{
				case CommandField.HP:
					if ( cr.commandValue.GetType() == typeof( Int32 ) )
						HP += (Int32)cr.commandValue;
					else if ( cr.commandValue.GetType() == typeof( Single ) )
						HP += (int)( baseHP * (Single)cr.commandValue );

					if ( cr.referencedCmd != null && cr.referencedCmd.cmdMode == CommandMode.Each )
						arrayCmds.Add( cr.referencedCmd );

					break;

				case CommandField.MagicPower:
					if ( cr.commandValue.GetType() == typeof( Int32 ) )
						MagicPower += (Int32)cr.commandValue;
					else if ( cr.commandValue.GetType() == typeof( Single ) )
						MagicPower += (int)( MaxMagicPower * (Single)cr.commandValue );

					if ( cr.referencedCmd != null && cr.referencedCmd.cmdMode == CommandMode.Each )
						arrayCmds.Add( cr.referencedCmd );

					break;

				case CommandField.Damage:
					Utils.WriteLog( "Unexpected CommandResult for Damage:" + cr.ToString(), LogLevel.Warning );

					break;

				case CommandField.Status:

					// An Immune result changes no status.
					if ( cr.type == ResultType.Immune )
						break;

					// Status results must carry a bool: true adds or replaces the status, and
					// false removes it.
					bool bAdd = (bool)cr.commandValue;

					HeroStatus hs = cr.status;

					// An existing status is disposed and removed, then re-added with the new
					// command when bAdd is true. Reapplying a status therefore restarts its
					// countdown.
					if ( ! this.hashHeroStatus.ContainsKey( hs ) )
					{
						if ( bAdd )
						{
							hashHeroStatus.Add( hs, cr.referencedCmd );

							if ( hs == HeroStatus.FateConnected )
							{
								// FateConnected is mirrored onto the source hero with a clone
								// whose fromHero is this hero, so each linked hero points at the
								// other.
								Command cmdFate = cr.referencedCmd.Clone();

								cmdFate.fromHero = this;

								CombatHero toCh = cr.referencedCmd.fromHero;

								if ( toCh.hashHeroStatus.ContainsKey( HeroStatus.FateConnected ) )
								{
									toCh.hashHeroStatus[HeroStatus.FateConnected] = cmdFate;
								}
								else
								{
									toCh.hashHeroStatus.Add( HeroStatus.FateConnected, cmdFate );
								}
							}
						}
					}
					else
					{
						((Command)this.hashHeroStatus[hs]).Dispose();
						this.hashHeroStatus.Remove( hs );
						
						if ( bAdd )
							hashHeroStatus.Add( hs, cr.referencedCmd );
					}

					break;

				default:
					// Any other field is treated as a timed stat change and queued for
					// GetAttributeDelta.
					arrayCmds.Add( cr.referencedCmd );

					break;
			}
		}

		protected void ApplyCommandsResults( ArrayList heros, ArrayList results )
		{
			// Routes each applicable result to the hero named by targetKey; unknown keys are
			// logged and skipped.
			for ( int i = 0; i < results.Count; i++ )
			{
				CommandResult cr = (CommandResult)results[i];

				if ( cr.type == ResultType.NotPossible
						||
						cr.type == ResultType.Expired
						||
						cr.type == ResultType.RunLater
						||
						cr.type == ResultType.ImmuneDeath )
				{
					continue;
				}
				
				CombatHero ch = GetHeroByKey( heros, cr.targetKey );

				if ( ch == null )
				{
					Utils.WriteLog( "targetKey is not found:" + cr.targetKey, LogLevel.Error );
					Utils.WriteLog(	"The commandresult is not applied:" + cr.ToString(), LogLevel.Info );

					continue;
				}

				// fate connected
				if ( ch.hashHeroStatus.ContainsKey( HeroStatus.FateConnected ) )
				{
					Command cmd = (Command)ch.hashHeroStatus[HeroStatus.FateConnected];

					CommandResult fateCr = cr.Clone();
						
					fateCr.targetKey = cmd.fromHero.Key;
					fateCr.referencedCmd = cmd.Clone();

					cmd.fromHero.ApplyCommandResult( fateCr );
				}

				ch.ApplyCommandResult( cr );
			}
		}

		protected virtual bool HeroCastCard( Card c )
		{
			// A card costing more than the current MagicPower is not cast and nothing changes. The
			// cost is paid before c.Execute.
			if ( MagicPower < c.cost )
				return false;

			MagicPower -= c.cost;

			c.Execute();

			lock ( hashHeroStatus.SyncRoot )
			{
				// Casting any card except cardId 0 ends Hidden.
				if ( hashHeroStatus.ContainsKey( HeroStatus.Hidden ) && c.cardId != 0 )
				{
					hashHeroStatus.Remove( HeroStatus.Hidden );
				}
			}

			return true;
		}

		protected virtual void ExecuteCommandOnTargets( Card c, Command cmd, ArrayList al, ArrayList all )
		{
			// Dead targets are skipped. Each target gets its own clone, so countdowns are
			// independent. Results are applied after each target, so later targets see HP changes
			// from earlier ones.
			for ( int i = 0; i < al.Count; i++ )
			{
				CombatHero toCh = (CombatHero)al[i];

				if ( toCh.HP <= 0 )
					// dead
					continue;

				Command nc = cmd.Clone();

				nc.fromHero = this;

				ArrayList results = toCh.ExecuteCommand( nc );

				ApplyCommandsResults( all, results );
			}
		}

		/// <summary>
		/// Armor commands that ride along with every cast card: all that target others, plus
		/// Each-mode ones on Me. Once-mode Me commands are left out; they still count as passive
		/// bonuses through GetAttributeDelta.
		/// </summary>
		private ArrayList GetArmorAttackCmds()
		{
			ArrayList al = new ArrayList(  );

			lock ( arrayArmorCmds.SyncRoot )
			{
				for ( int i = 0; i < arrayArmorCmds.Count; i++ )
				{
					Command cmd = (Command)arrayArmorCmds[i];

					if ( cmd.cmdTarget != CommandTarget.Me )
					{
						al.Add( cmd );
					}
					else
						if ( cmd.cmdTarget == CommandTarget.Me && cmd.cmdMode == CommandMode.Each )
						{
							al.Add( cmd );
						}
				}
			}

			return al;
		}

		// 0.0
		public bool ExecuteCard( Card c, CombatHero toCH, ArrayList all )
		{
			// Returns false only when the card cannot be paid for. A card with no commands still
			// costs its price and returns true.
			if ( ! HeroCastCard( c ) )
			{
				return false;
			}

			ArrayList al = c.arrayCommands;

			if ( al != null )
			{
				// 综合装备卡的command到攻击卡之中
				al = new ArrayList( al );
				al.AddRange( GetArmorAttackCmds() );

				for ( int i = 0; i < al.Count; i++ )
				{
					Command cmd = (Command)al[i];
					// Each command picks its own targets; toCH matters only for CommandTarget.Any.
					ArrayList targets = GetCmdTargets( toCH, all, cmd.cmdTarget );

					if ( targets != null && targets.Count > 0 )
					{
						ExecuteCommandOnTargets( c, cmd, targets, all );
					}
				}
			}

			return true;
		}

		protected ArrayList ExecuteCommand( Command cmd )
		{
			// A command with afterTurns left is queued in arrayCmds with a RunLater result, which
			// appliers skip. Once its delay ends, ExecuteAttributes runs it again only if it is
			// Each-mode; otherwise it counts down to expiry.
			ArrayList results = new ArrayList(  );

			CommandResult cr = new CommandResult( cmd );

			if ( cmd.afterTurns > 0 )
			{
				cr.type = ResultType.RunLater;

				lock ( arrayCmds.SyncRoot )
				{
					arrayCmds.Add( cmd );
				}

				results.Add( cr );

				return results;
			}

			switch ( cmd.cmdField )
			{
				case CommandField.Status:
					results.AddRange( HandleStatusCommand( cmd ) );
				
					break;
				
				case CommandField.Damage:
					results.AddRange( HandleDamageCommand( cmd ) );
					break;
				
				case CommandField.Commands:
					// A Commands field yields an empty result list.
					Utils.WriteLog( "Unknown field:commands. not handled.", LogLevel.Warning );
					break;
				default:
					results.AddRange( HandleAttributeCommand( cmd ) );
					break;
			}

			return results;
		}

		private void DumpResults( ArrayList al )
		{
			Utils.WriteLog( "Dumping action results........", LogLevel.Info );

			for ( int i = 0; i < al.Count; i++ )
			{
				CommandResult cr = (CommandResult)al[i];
				
				Utils.WriteLog( cr.ToString(), LogLevel.Info );
			}
		}

		public bool CanNotAction()
		{
			// Any one of these six statuses stops the hero from acting.
			if ( hashHeroStatus.ContainsKey( HeroStatus.Bound ) ||
					hashHeroStatus.ContainsKey( HeroStatus.Chaos ) ||
					hashHeroStatus.ContainsKey( HeroStatus.IceFreeze ) ||
					hashHeroStatus.ContainsKey( HeroStatus.Sleepy ) ||
					hashHeroStatus.ContainsKey( HeroStatus.Stoned ) ||
					hashHeroStatus.ContainsKey( HeroStatus.Fear ) )
			{
				return true;
			}

			return false;
		}

		public bool CanAttackSomeone( CombatHero ch )
		{
			// can not attack by self
			if ( ch.hashHeroStatus.ContainsKey( HeroStatus.Hidden )
					|| hashHeroStatus.ContainsKey( HeroStatus.Fear ) )
			{
				return false;
			}

			Command cmd;

			// unfear someone
			if ( hashHeroStatus.ContainsKey( HeroStatus.FearSomeone ) )
			{
				cmd = (Command)hashHeroStatus[HeroStatus.FearSomeone];

				if ( cmd.fromHero.Key == ch.Key )
					return false;
			}

			// hate someone
			if ( hashHeroStatus.ContainsKey( HeroStatus.HateSomeone ) )
			{
				cmd = (Command)hashHeroStatus[HeroStatus.HateSomeone];

				if ( cmd.fromHero.Key == ch.Key )
					return true;

				return false;
			}

			return true;
		}

		/// <summary>
		/// Attack cards rank above all others, then higher levelInternal, then higher cardId; an equal
		/// cardId returns 0.
		/// </summary>
		private int AttackCompare( Card cx, Card cy )
		{
			if ( cx.combatCardType == CombatCardType.Attack && cy.combatCardType != CombatCardType.Attack )
				return 1;

			if ( cx.combatCardType != CombatCardType.Attack && cy.combatCardType == CombatCardType.Attack )
				return -1;

			if ( cx.levelInternal > cy.levelInternal )
				return 1;

			if ( cx.levelInternal < cy.levelInternal )
				return -1;

				if ( cx.cardId > cy.cardId )
					return 1;

			return cx.cardId < cy.cardId ? -1 : 0;
		}

		// 0.0 在战斗ai中，按照魔法值的消耗从多到少选择攻击卡来发动攻击
		public int Compare( object y, object x )
		{
			Card cx = (Card)x;
			Card cy = (Card)y;

			int dTurnsX = cx.turnsOfNotUse - cx.cd;
			int dTurnsY = cy.turnsOfNotUse - cy.cd;

			int dMpX = this.MagicPower - cx.cost;
			int dMpY = this.MagicPower - cy.cost;

			// When both cards are off cooldown and affordable, type decides. Above 60% of baseHP
			// attack cards lead; at baseHP 1000 and HP 550, heal cards lead instead.
			if ( dTurnsX >= 0 && dTurnsY >= 0 && dMpX >= 0 && dMpY >= 0 )
			{
				if ( this.HP > this.baseHP * 0.6f )   // 0.6是攻击卡还是辅助卡的分界线
				{
					return AttackCompare( cx, cy );
				}
				else
				{
					if ( cx.combatCardType == CombatCardType.Heal && cy.combatCardType != CombatCardType.Heal )
						return 1;

					if ( cx.combatCardType != CombatCardType.Heal && cy.combatCardType == CombatCardType.Heal )
						return -1;

					return AttackCompare( cx, cy );
				}
			}
			else if ( dTurnsX > dTurnsY )
			{
				if ( dTurnsY >= 0 )
				{
					if ( dMpX >= 0 )
						return 1;
					else if ( dMpY >= 0 )
						return-1;
					else
						return -1;
				}
				else
					return 1;
			}
			else if ( dTurnsX < dTurnsY )
			{
				if ( dTurnsX >= 0 )
				{
					if ( dMpX >= 0 )
						return 1;
					else if ( dMpY >= 0 )
						return -1;
					else
						return -1;
				}
				else
					return -1;
			}
			else
			{
				// Equal readiness: the card leaving more MagicPower, meaning the cheaper one,
				// wins, and cardId breaks a tie.
				if ( dMpX == dMpY )
				{
					if ( cx.cardId > cy.cardId )
						return 1;
					else if ( cx.cardId < cy.cardId )
						return -1;
					else
						return 0;
				}
				else if ( dMpX > dMpY )
					return 1;
				else
					return -1;
			}
		}
	}
}
