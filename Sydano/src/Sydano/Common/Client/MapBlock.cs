/*
 * Holds the client-side state of one map tile. The state is kept twice: as lists of cities, gates,
 * materials and monsters plus a table of heroes, and as three grids sized X_Desktop by Y_Desktop
 * for cell textures, cell contents and the heroes standing on each cell. FillResourceMatrix
 * rebuilds the texture and content grids from the lists and then places the fortified point at the
 * centre. FillHeroMatrix rebuilds the hero grid from hashHeros, and the MoveHero, SetHeroPos and
 * RemoveHero methods keep both hero structures in step as heroes move. The map name, picture and
 * owner name are fetched on background threads, so the shared lists and tables are locked on their
 * SyncRoot whenever they are read or changed.
 */
namespace Sydano.Common.Client
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Threading;
    using UnityEngine;

    public class MapBlock
    {
        /// <summary>
        /// idxLon and idxLat are combined only through MapId, which puts latitude first; for
        /// example idxLat 3 and idxLon 7 give "3_7_0".
        /// </summary>
        public int idxLon;
        public int idxLat;
        public object Next;
        public object Prev;
        /// <summary>
        /// Written by UpdateMapPic on a background thread, so it can still be null for a while
        /// after AsyncUpdateMapPic returns.
        /// </summary>
        public byte[] mapPic;
        /// <summary>
        /// The constructor does not create these four lists. They must be assigned before any
        /// method that locks their SyncRoot or walks them, such as FillResourceMatrix,
        /// GetMaterialCount or Dispose; otherwise those methods throw on null.
        /// </summary>
        public ArrayList arrayCities;
        public ArrayList arrayMonsters;
        public ArrayList arrayMaterials;
        public ArrayList arrayGates;
        /// <summary>
        /// Keyed by hero id (long), with a MovingHero as each value; the hero grid is rebuilt from
        /// this table by FillHeroMatrix.
        /// </summary>
        public Hashtable hashHeros;
        public string name;
        public string provinceOrg;
        public string cityOrg;
        public string districtOrg;
        /// <summary>
        /// ownerName is filled asynchronously by UpdateMapOwner from ownerId, while ownerId and
        /// ownerRace are copied into the centre FortifiedPoint by UpdateFortifiedPoint.
        /// </summary>
        public string ownerName;
        public string ownerId;
        public HeroRace ownerRace;
        /// <summary>
        /// Only tested as level &gt; 0, which picks centre icon 1 instead of 0 when the fortified
        /// point is first created.
        /// </summary>
        public int level;
        /// <summary>
        /// Each cell holds a loaded Texture, an AnimationObj for gates, or the dug marker. Any
        /// non-null value makes Dig, FillDig and AddCity treat the cell as taken.
        /// </summary>
        private object[,] matrixTexture;
        /// <summary>
        /// The object occupying each cell (city, gate, material, monster or fortified point);
        /// exposed through Matrix.
        /// </summary>
        private ObjectOnMap[,] matrixContent;
        /// <summary>
        /// Each cell is null or an ArrayList of MovingHero, created lazily the first time a hero is
        /// placed there.
        /// </summary>
        private object[,] matrixHeros;

        /// <summary>
        /// All three grids share the same size, so valid indices are 0 to X_Desktop-1 and 0 to
        /// Y_Desktop-1. Only GetResourceTextureInPos checks these bounds; the other methods index
        /// directly and throw on out-of-range positions.
        /// </summary>
        public MapBlock()
        {
            this.hashHeros = new Hashtable();
            this.matrixTexture = new object[CommonGlobals.X_Desktop, CommonGlobals.Y_Desktop];
            this.matrixContent = new ObjectOnMap[CommonGlobals.X_Desktop, CommonGlobals.Y_Desktop];
            this.matrixHeros = new object[CommonGlobals.X_Desktop, CommonGlobals.Y_Desktop];
        }

        /// <summary>
        /// Counts the materials whose resid equals the enum's integer value, holding the list lock
        /// for the whole scan. It returns 0 for an empty list or when nothing matches.
        /// </summary>
        public int GetMaterialCount(MaterialType mt)
        {
            int n = 0;
            lock (this.arrayMaterials.SyncRoot)
            {
                for (int i = 0; i < this.arrayMaterials.Count; i++)
                {
                    MagicMaterial mat = (MagicMaterial)this.arrayMaterials[i];
                    if (mat.resid == (int)mt)
                    {
                        n++;
                    }
                }
            }
            return n;
        }

        public object[,] Matrix
        {
            get
            {
                // Returns the live grid, not a copy, so writes through Matrix change this block.
                // The property is typed object[,] but the array is ObjectOnMap[,], so storing a
                // non-ObjectOnMap value through it throws ArrayTypeMismatchException.
                return this.matrixContent;
            }
        }

        public void AsyncUpdateName()
        {
            // A lookup starts only while the name is null or empty, so a stored name is never
            // refetched. Each call made before the first lookup finishes starts another thread.
            if (string.IsNullOrEmpty(this.name))
            {
                Thread th = new Thread(new ThreadStart(this.UpdateName));
                th.Start();
            }
        }

        private void UpdateName()
        {
            try
            {
                // The name is looked up at the centre cell of the block. On an exception the name
                // stays empty, so a later AsyncUpdateName tries again.
                this.name = Utils.GetMapName(this.MapId, CommonGlobals.X_Desktop / 2, CommonGlobals.Y_Desktop / 2);
            }
            catch(Exception ex)
            {
                Utils.WriteLog("Mapblock UpdateName issue:" + ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Scans column by column starting at 1, so row 0 and column 0 are never chosen on the
        /// first pass. The first cell with no content and no heroes gets the monster. If none
        /// exists, the last content-free cell that had heroes is used. If every scanned cell has
        /// content, the default (0,1) is used and its content is replaced.
        /// </summary>
        public Rect PutTaskObject(Monster mon)
        {
            int xEmpty = 0;
            int yEmpty = 1;
            for (int i = 1; i < CommonGlobals.X_Desktop; i++)
            {
                for (int j = 1; j < CommonGlobals.Y_Desktop; j++)
                {
                    // A cell with a hero but no content is remembered as a fallback, so a monster
                    // is put under heroes only when no fully free cell exists.
                    if (this.matrixContent[i, j] == null && this.matrixHeros[i, j] == null)
                    {
                        mon.mapid = this.MapId;
                        mon.xpos = i;
                        mon.ypos = j;
                        this.matrixContent[i, j] = mon;
                        // The icon path is built from the monster's rank, the same way
                        // FillResourceMatrix builds it.
                        this.matrixTexture[i, j] = Globals.LoadResource("monsters/default/" + mon.rank);
                        lock (this.arrayMonsters.SyncRoot)
                        {
                            this.arrayMonsters.Add(mon);
                        }
                        // Returns the on-screen rectangle of the chosen cell, computed by
                        // GetMapCellRect.
                        return GetMapCellRect(i, j);
                    }
                    else if (this.matrixContent[i, j] == null)
                    {
                        xEmpty = i;
                        yEmpty = j;
                    }
                }
            }
            // Fallback placement; it repeats the same steps as the loop body for the remembered
            // cell.
            mon.mapid = this.MapId;
            mon.xpos = xEmpty;
            mon.ypos = yEmpty;
            this.matrixContent[xEmpty, yEmpty] = mon;
            this.matrixTexture[xEmpty, yEmpty] = Globals.LoadResource("monsters/default/" + mon.rank);
            lock (this.arrayMonsters.SyncRoot)
            {
                this.arrayMonsters.Add(mon);
            }
            return GetMapCellRect(xEmpty, yEmpty);
        }

        public bool HasHero(long heroid)
        {
            bool b;
            // The lock keeps the lookup from running while another thread is adding or removing
            // entries.
            lock (this.hashHeros.SyncRoot)
            {
                b = this.hashHeros.Contains(heroid);
            }
            return b;
        }

        public bool CanBeAttacked()
        {
            // Only the exact centre cell matters, which is where UpdateFortifiedPoint places the
            // fortified point.
            object centre = this.Matrix[CommonGlobals.X_Desktop / 2, CommonGlobals.Y_Desktop / 2];
            if (centre == null)
            {
                return false;
            }
            // GetType equality means only an exact FortifiedPoint counts, not a subclass. The
            // point is attackable when it has no owner, or when both its owner id and its race
            // differ from the player's. For example, a point owned by another player of the same
            // race returns false.
            if (centre.GetType() == typeof(FortifiedPoint)
                && (string.IsNullOrEmpty(((FortifiedPoint)centre).ownerid) || (((FortifiedPoint)centre).ownerid != Globals.Me.guidUser
                         && ((FortifiedPoint)centre).raceId != Globals.Me.raceid)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Registers the hero in hashHeros if absent, then adds it to the hero list of cell (xpos,
        /// ypos). A hero already in the table is reused as stored, and its hero coordinates are not
        /// changed here.
        /// </summary>
        public void MoveHeroIn(long heroid, int xpos, int ypos)
        {
            MovingHero mh = null;
            lock (this.hashHeros.SyncRoot)
            {
                if (!this.hashHeros.ContainsKey(heroid))
                {
                    Hero h = null;
                    // The Hero is taken from the player's own heroes first, then from the map
                    // agent's fake heroes, and only as a last resort built from its id.
                    if (Globals.Me.hashHeros.Contains(heroid))
                    {

                        h = (Hero)Globals.Me.hashHeros[heroid];
                    }
                    else if (Globals.mapAgent.hashFakeHeros.Contains(heroid))
                    {
                        h = (Hero)Globals.mapAgent.hashFakeHeros[heroid];
                    }
                    else
                    {
                        try
                        {
                            h = new Hero(heroid);
                        }
                        catch (Exception)
                        {
                            Utils.WriteLog("MoveHeroIn occurs an error when new Hero id=" + heroid, LogLevel.Error);
                            // If building the Hero fails, nothing is registered and the cell is
                            // left untouched.
                            return;
                        }
                    }
                    if (h == null)
                    {
                        return;
                    }
                    // A hero whose owner id starts with "test" is stored among the fake heroes, so
                    // later calls reuse that object instead of building a new one.
                    if (h.ownerid.StartsWith("test") && !Globals.mapAgent.hashFakeHeros.Contains(h.id))
                    {
                        Globals.mapAgent.hashFakeHeros.Add(h.id, h);
                    }
                    h.mapid = this.MapId;
                    h.xpos = xpos;
                    h.ypos = ypos;
                    mh = new MovingHero(h, this.MapId, xpos, ypos);
                    this.hashHeros.Add(heroid, mh);
                }
                else
                {
                    mh= (MovingHero)this.hashHeros[heroid];
                }
            }
            // The cell list is created on first use; an empty list stays in place after heroes
            // leave the cell.
            if (matrixHeros[xpos, ypos] == null)
            {
                matrixHeros[xpos, ypos] = new ArrayList();                
            }
            ArrayList arr = (ArrayList)matrixHeros[xpos, ypos];
            lock (arr.SyncRoot)
            {
                // Matching on Id means a hero already in this cell is neither added twice nor has
                // SetCurrentPos called again.
                for(int n = 0; n < arr.Count; n++)
                {
                    MovingHero m = (MovingHero)arr[n];
                    if (m.Id == mh.Id)
                    {
                        return;
                    }
                }
                mh.SetCurrentPos();
                arr.Add(mh);
            }
        }

        /// <summary>
        /// Removes the hero from hashHeros and from the cell list at its stored coordinates. An
        /// unknown id is only logged.
        /// </summary>
        public void MoveHeroOut(long heroid)
        {
            if (!this.hashHeros.ContainsKey(heroid))
            {
                Debug.Log("Current map block doesn't have such hero id=" + heroid);
                return;
            }
            MovingHero mh;
            lock (this.hashHeros.SyncRoot)
            {
                mh = (MovingHero)this.hashHeros[heroid];
                this.hashHeros.Remove(heroid);
            }
            // The stored hero coordinates must match the cell the hero was put in, or the entry
            // stays in the grid.
            ArrayList arr = (ArrayList)matrixHeros[mh.hero.xpos, mh.hero.ypos];
            if (arr != null)
            {
                lock (arr.SyncRoot)
                {
                    for (int n = 0; n < arr.Count; n++)
                    {
                        MovingHero m = (MovingHero)arr[n];
                        if (mh.Id == m.Id)
                        {
                            arr.Remove(m);
                            // Remove shifts the later items down by one, so stepping n back
                            // re-examines the same index and also catches repeated entries.
                            n--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the hero out of its current cell but keeps it in hashHeros, then queues a
        /// WaitingMoveHero with the target map id and cell in Globals.waiting4Move.
        /// </summary>
        public void StartMoveHero(long heroid, string mapid, int xpos, int ypos)
        {
            MovingHero mh;
            lock (this.hashHeros.SyncRoot)
            {
                if (!this.hashHeros.ContainsKey(heroid))
                {
                    Debug.Log("StartMoveHero:Current map block doesn't have such hero id=" + heroid);
                    return;
                }
                mh = (MovingHero)this.hashHeros[heroid];
            }
            RemoveHeroPos(mh, mh.hero.xpos, mh.hero.ypos);
            if (mh != null)
            {
                WaitingMoveHero wmh = new WaitingMoveHero(mh, mapid, xpos, ypos);
                lock (Globals.waiting4Move.SyncRoot)
                {
                    Globals.waiting4Move.Add(wmh);
                }
            }
            else
            {
                Debug.Log("StartMoveHero: get null from RemoveHeroPos");
                Utils.WriteLog("StartMoveHero: get null from RemoveHeroPos. heroid=" + mh.Id
                            + ",xpos=" + mh.hero.xpos + ",ypos=" + mh.hero.ypos,LogLevel.Error);
            }
        }

        public void RemoveHeroPos(MovingHero mh, int xpos, int ypos)
        {
            ArrayList arr = (ArrayList)matrixHeros[xpos, ypos];
            if (arr != null)
            {
                lock (arr.SyncRoot)
                {
                    // Matches are collected first and removed afterwards, so the indexed loop
                    // never sees the list shrink under it. Every entry with the hero's Id is
                    // removed, and a missing cell list is ignored.
                    ArrayList matches = new ArrayList();
                    for (int n = 0; n < arr.Count; n++)
                    {
                        MovingHero m = (MovingHero)arr[n];
                        if (m.Id == mh.Id)
                        {
                            matches.Add(m);
                        }
                    }

                    for (int n = 0; n < matches.Count; n++)
                    {
                        MovingHero m = (MovingHero)matches[n];
                        arr.Remove(m);
                    }
                    matches.Clear();
                }
            }
        }

        /// <summary>
        /// Uses the MovingHero stored in hashHeros for mh.Id instead of the argument, updates its
        /// hero coordinates and appends it to the target cell. The old cell is not cleared here,
        /// which is what RemoveHeroPos does, and there is no duplicate check as in MoveHeroIn.
        /// </summary>
        public void SetHeroPos(MovingHero mh, int xpos, int ypos)
        {
            long heroid = mh.Id;
            ArrayList arr;
            // The position is updated under the table lock, and the cell list is then locked on
            // its own. This matches the order used elsewhere: the hashHeros lock is taken before
            // any cell-list lock, never after one.
            lock (this.hashHeros.SyncRoot)
            {
                if (!this.hashHeros.ContainsKey(heroid))
                {
                    Utils.WriteLog("Current map block doesn't have such hero id=" + heroid, LogLevel.Error);
                    return;
                }
                mh = (MovingHero)this.hashHeros[heroid];
                if (matrixHeros[xpos, ypos] == null)
                {
                    matrixHeros[xpos, ypos] = new ArrayList();
                }
                arr = (ArrayList)matrixHeros[xpos, ypos];
                mh.hero.xpos = xpos;
                mh.hero.ypos = ypos;
                mh.SetCurrentPos();
            }
            lock (arr.SyncRoot)
            {
                arr.Add(mh);
            }
        }

        /// <summary>
        /// The grid area is read from the current Screen size, so rectangles change when the window
        /// does. For example, on a 1020 by 800 screen with a 10 by 10 grid, the area starts at (10,
        /// 80) and is 1000 by 600, so each cell is 100 by 60. Cell (2,3) then starts at (210, 260).
        /// </summary>
        public static Rect GetMapCellRect(int xpos, int ypos)
        {
            Rect main = new Rect(10f, Screen.height * 0.1f, Screen.width - 20f, Screen.height * 0.75f);//旁边留白

            float cellWidth = main.width / CommonGlobals.X_Desktop;
            float cellHeight = main.height / CommonGlobals.Y_Desktop;

            return new Rect(main.x + xpos * cellWidth, main.y + ypos * cellHeight, cellWidth, cellHeight);
        }

        /**
         * 修改挖掘记录
         */
        public void Dig(int xpos, int ypos)
        {
            // Any texture in the cell, not only the dug marker, stops the dig, so cells showing a
            // city, gate, material or monster cannot be dug.
            if (matrixTexture[xpos, ypos] != null)
            {//已挖过了
                return;
            }
            // The marker is set before any network send or award, so a repeated dig on the same
            // cell returns early at the check above.
            Texture img = (Texture)Globals.LoadResource("menus/digged");
            matrixTexture[xpos, ypos] = img;
            if (Globals.Me.IsTaskCompleted(TaskName.Dig))
            {
                // Once the Dig task is done, the dig goes to the map-data endpoint for this
                // block's MapId. Before that, the cell gives a local award of 1000 resource, with
                // an animation at the cell and the task-award message.
                DigPdu dpdu = DigPdu.createRequestPDU(CommonGlobals.token, this.MapId, xpos, ypos);
                IPEndPoint iep = CommonGlobals.serverRouter.MapDataEp(this.MapId);
                Utils.SendBigPacket(Globals.clientMapData, dpdu.ToBytes(), iep);
            }
            else
            {
                Globals.Me.AddResource(MaterialType.resource, 1000);
                Rect rc = GetMapCellRect(xpos, ypos);
                AnimationHelper.AwardMaterial((int)MaterialType.resource, 1000, rc);
                MessageBox.ShowTaskAward(TaskName.Dig);
            }
        }

        /// <summary>
        /// Tries pairs of cells mirrored around the centre: first (cx-i, cy-j), then (cx+i, cy+j),
        /// with i starting at 0 and j at 1. With a 10 by 10 grid and centre (5,5), the order is
        /// (5,4), (5,6), (5,3), (5,7), and so on, then (4,4), (6,6) once i is 1. The centre row is
        /// never tried. If every tried cell has a texture, cell (0, cy) is returned.
        /// </summary>
        public Rect GetEmptyOrGateRect()
        {
            int xEmpty, yEmpty;
            //先从中心位置开始改，因为地图资源图标是在中心对称的。
            for (int i = 0; i < CommonGlobals.X_Desktop / 2; i++)
            {
                for (int j = 1; j < CommonGlobals.Y_Desktop / 2; j++)
                {
                    xEmpty = CommonGlobals.X_Desktop / 2 - i;
                    yEmpty = CommonGlobals.Y_Desktop / 2 - j;
                    if (GetResourceTextureInPos(xEmpty, yEmpty) == null)
                    {
                        return GetMapCellRect(xEmpty, yEmpty);
                    }
                    xEmpty = CommonGlobals.X_Desktop / 2 + i;
                    yEmpty = CommonGlobals.Y_Desktop / 2 + j;
                    if (GetResourceTextureInPos(xEmpty, yEmpty) == null)
                    {
                        return GetMapCellRect(xEmpty, yEmpty);
                    }
                }
            }
            xEmpty = 0;
            yEmpty = CommonGlobals.Y_Desktop / 2;
            return GetMapCellRect(xEmpty, yEmpty);
        }

        /// <summary>
        /// Out-of-range positions return null rather than throwing. An AnimationObj is unwrapped to
        /// its current Image, and any other value is cast to Texture.
        /// </summary>
        public Texture GetResourceTextureInPos(int xpos, int ypos)
        {
            if (xpos < CommonGlobals.X_Desktop && ypos < CommonGlobals.Y_Desktop
                && xpos >= 0 && ypos >= 0)
            {
                object image = this.matrixTexture[xpos, ypos];
                if (image != null && image.GetType() == typeof(AnimationObj))
                {
                    return ((AnimationObj)image).Image;
                }
                return (Texture)image;
            }
            return null;
        }

        public string MapId
        {
            get
            {
                // Built from the indices on every call; this string keys server requests, the map
                // agent's current block check and the mapid stored on heroes, monsters and the
                // fortified point.
                return (idxLat + "_" + idxLon + "_0");
            }
        }

        /// <summary>
        /// Unlike Dig, this only sets the dug marker on an empty cell; it sends nothing and gives
        /// no award.
        /// </summary>
        public void FillDig(int xpos, int ypos)
        {
            if (matrixTexture[xpos, ypos] == null)
            {
                Texture img = (Texture)Globals.LoadResource("menus/digged");
                matrixTexture[xpos, ypos] = img;
            }
        }

        public void FillHeroMatrix()
        {
            // CleanupHerosMatrix clears every cell and re-adds the player's own hero when it
            // stands on this tile. The loop below then rebuilds the other cells from hashHeros,
            // skipping a hero its cell already holds.
            CleanupHerosMatrix();
            lock (this.hashHeros.SyncRoot)
            {
                // hashHeros stays locked for the whole rebuild, and each cell list is locked
                // inside it, so the table cannot change while the grid is refilled.
                foreach (DictionaryEntry de in this.hashHeros)
                {
                    MovingHero mh = (MovingHero)de.Value;
                    if (matrixHeros[mh.hero.xpos, mh.hero.ypos] == null)
                    {
                        matrixHeros[mh.hero.xpos, mh.hero.ypos] = new ArrayList();
                    }
                    ArrayList arr = (ArrayList)matrixHeros[mh.hero.xpos, mh.hero.ypos];
                    lock (arr.SyncRoot)
                    {
                        if (!arr.Contains(mh))
                        {
                            arr.Add(mh);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both grids must be empty, so a dug cell (texture only) also refuses the city. The icon
        /// is chosen by the city's race id, as in FillResourceMatrix.
        /// </summary>
        public void AddCity(City c)
        {
            //已经有一座城在该位置的不能添加。
            if (this.matrixTexture[c.xpos, c.ypos] == null 
                    && this.matrixContent[c.xpos,c.ypos] == null)
            {
                lock (this.arrayCities.SyncRoot)
                {
                    this.arrayCities.Add(c);
                }
                this.matrixTexture[c.xpos, c.ypos] = Globals.LoadResource("cities/icon/" + (int)c.raceid);
                this.matrixContent[c.xpos, c.ypos] = c;
            }
            else
            {
                Debug.Log("The city can not be added. id=" + c.id);
            }
        }

        /// <summary>
        /// The first 30 table entries are counted whether or not they are the player's own, so the
        /// result can hold fewer than 30 heroes. For example, 40 entries with 5 own heroes among
        /// the first 30 return 25. Hashtable enumeration order is not defined, so which heroes
        /// appear is not fixed, and the loop keeps iterating after the cap without adding more.
        /// </summary>
        public ArrayList GetOtherHerosInMap()
        {
            ArrayList otherHeros = new ArrayList();
            int n = 0;
            foreach (DictionaryEntry de in this.hashHeros)
            {
                if (n >= 30)
                {
                    continue;
                }
                MovingHero mh = (MovingHero)de.Value;
                //自己不会显示。
                if (mh.hero.ownerid != Globals.Me.guidUser)
                {
                    otherHeros.Add(mh.hero);
                }
                n++;
            }
            return otherHeros;
        }

        /// <summary>
        /// Returns the player's active hero if it stands in the cell, otherwise the last hero in
        /// the list. It returns null when the cell has no list or an empty one.
        /// </summary>
        public MovingHero GetHeroInPos(int xpos, int ypos)
        {
            MovingHero found = null;
            ArrayList arr = ((ArrayList)matrixHeros[xpos, ypos]);
            if (arr == null)
            {
                return found;
            }
            lock (arr.SyncRoot)
            {
                for (int i = 0; i < arr.Count; i++)
                {
                    found = (MovingHero)arr[i];
                    //如果遇到可挑战目标则优先挑战
                    if (found.hero.id == Globals.Me.activeHeroId)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        public void RemoveMaterial(int xpos, int ypos, int resid)
        {
            // Both cells are cleared before the list is searched, even when no matching material
            // is found.
            this.matrixTexture[xpos, ypos] = null;
            this.matrixContent[xpos, ypos] = null;
            lock (this.arrayMaterials.SyncRoot)
            {
                for (int i = 0; i < this.arrayMaterials.Count; i++)
                {
                    MagicMaterial m = (MagicMaterial)this.arrayMaterials[i];
                    // A material at the position whose resid differs is only logged, and the
                    // search goes on for another entry at the same position.
                    if (xpos == m.xpos && ypos == m.ypos)
                    {
                        if (resid == m.resid)
                        {
                            this.arrayMaterials.Remove(m);
                            break;
                        }
                        Debug.Log("Unexpected in RemoveMaterial:  xpos=" + xpos
                                  + ",ypos=" + ypos + ",resid=" + resid);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the hero from the table and from the list of the cell at its stored coordinates.
        /// ArrayList.Remove drops only the first equal entry in that list.
        /// </summary>
        public void RemoveHero(long id)
        {
            lock (this.hashHeros.SyncRoot)
            {
                if (this.hashHeros.Contains(id))
                {
                    MovingHero mh = (MovingHero)this.hashHeros[id];
                    this.hashHeros.Remove(id);
                    ArrayList arr = (ArrayList)matrixHeros[mh.hero.xpos, mh.hero.ypos];
                    if (arr != null)
                    {
                        arr.Remove(mh);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search under the list lock; returns null when no monster has the id.
        /// </summary>
        public Monster GetMonster(long id)
        {
            lock (this.arrayMonsters.SyncRoot)
            {
                for (int i = 0; i < this.arrayMonsters.Count; i++)
                {
                    Monster m = (Monster)this.arrayMonsters[i];
                    if (m.id == id)
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        public void RemoveMonster(long id)
        {
            lock (this.arrayMonsters.SyncRoot)
            {
                for (int i = 0; i < this.arrayMonsters.Count; i++)
                {
                    Monster m = (Monster)this.arrayMonsters[i];
                    if (m.id == id)
                    {
                        // The loop breaks right after Remove, so the shifted indices are never
                        // read, and only the first monster with the id is removed along with its
                        // two grid cells.
                        this.arrayMonsters.Remove(m);
                        matrixTexture[m.xpos, m.ypos] = null;
                        matrixContent[m.xpos, m.ypos] = null;
                        break;
                    }
                }
            }
        }

        public void AsyncUpdateMapPic()
        {
            // Every call starts a new thread, even if a fetch for this block is still running.
            Thread th = new Thread(new ThreadStart(UpdateMapPic));
            th.Start();
        }

        private void UpdateMapPic()
        {
            try
            {
                this.mapPic = Globals.mapAgent.LoadMapPicFromServerOrCache(this.MapId);
                // Only the current map block posts WM_CLIENT_MAPINFO with its MapId. For other
                // blocks the picture is stored without notifying anyone.
                if (this.MapId == Globals.mapAgent.CurrentMapBlock.MapId)
                {
                    MessageQueue.Message msg = new MessageQueue.Message();
                    msg.message = MessageQueue.MessageType.WM_CLIENT_MAPINFO;
                    msg.wparam = this.MapId;
                    Globals.msgQueue.PostMessage(msg);
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog("UpdateMapPic occurs error:" + ex, LogLevel.Error);
            }

        }

        public void AsyncUpdateMapOwner()
        {
            Thread th = new Thread(new ThreadStart(UpdateMapOwner));
            th.Start();
        }

        private void UpdateMapOwner()
        {
            try
            {
                // With no owner id, the name is set to the localized "None" and no request is
                // made.
                if (string.IsNullOrEmpty(this.ownerId))
                {
                    this.ownerName = Globals.locHelper.ToLoc("None");
                    return;
                }

                string url = CommonGlobals.serverRouter.getPlayerNameById_Url;
                string data = "ownerid=" + this.ownerId;
                string s = Utils.PostWebRequest(url, data, CommonGlobals.commKey, CommonGlobals.token);
                string oldname = this.ownerName;
                // Any response containing "error" or "invalid" is treated as a failure. It is
                // logged with the posted data, and the name falls back to "None".
                if (s.Contains("error") || s.Contains("invalid"))
                {
                    this.ownerName = Globals.locHelper.ToLoc("None");
                    Utils.WriteLog("UpdateMapOwner returns " + s + "\ndata:" + data, LogLevel.Error);
                }
                else
                {
                    this.ownerName = s;
                }

                // The greeting shows only when a previously known owner name changes to the
                // player's own name. The first fetch, when oldname is empty, never shows it.
                if (!string.IsNullOrEmpty(oldname) && oldname != this.ownerName && this.ownerName == Globals.Me.name)
                {
                    MessageBox.Show(Globals.locHelper.ToLoc("Greetings4MapOwner"));
                }
            }
            catch (Exception ex)
            {
                Utils.WriteLog("UpdateMapOwner occurs error:" + ex, LogLevel.Error);
            }
        }

        /*
         * 根据资源坐标更新矩阵
         */
        public void FillResourceMatrix()
        {
            // Both grids are cleared first, which also wipes dig markers until FillDig restores
            // them. Types are then placed in a fixed order (cities, gates, materials, monsters,
            // fortified point), and each skips taken cells, so on a shared cell the earlier type
            // wins and the later one is only logged.
            CleanupResourcesMatrix();
            for (int i = 0; i < this.arrayCities.Count; i++)
            {
                City c = (City)this.arrayCities[i];
                int xpos = c.xpos;
                int ypos = c.ypos;
                if (this.matrixTexture[xpos, ypos] == null
                    && this.matrixContent[xpos, ypos] == null)
                {
                    this.matrixTexture[xpos, ypos] = Globals.LoadResource("cities/icon/" + (int)c.raceid);
                    this.matrixContent[xpos, ypos] = c;
                }
                else
                {
                    Utils.WriteLog("matrix cell for city is not empty. mapid="+MapId+";xpos=" + xpos + ";ypos=" + ypos, 
                                   LogLevel.Warning);
                }
            }
            // The owner-name fetch runs in the background. UpdateFortifiedPoint, at the end, uses
            // ownerId and ownerRace rather than ownerName, so it does not wait for the fetch.
            this.AsyncUpdateMapOwner();

            for (int i = 0; i < this.arrayGates.Count; i++)
            {
                Gate g = (Gate)this.arrayGates[i];
                int xpos = g.xpos;
                int ypos = g.ypos;
                if (this.matrixTexture[xpos, ypos] == null
                    && this.matrixContent[xpos, ypos] == null)
                {
                    // Gates get an AnimationObj instead of a Texture; GetResourceTextureInPos
                    // unwraps it to its current Image.
                    this.matrixTexture[xpos, ypos] = new AnimationObj("sysgate", 7);
                    this.matrixContent[xpos, ypos] = g;
                }
                else
                {
                    Debug.Log("matrix cell for gate is not empty. xpos=" + xpos + ";ypos=" + ypos);
                    Utils.WriteLog(
                        "matrix cell for city is not empty. mapid=" + MapId + ";xpos=" + xpos + ";ypos=" + ypos, 
                                   LogLevel.Warning);
                }
            }
            for (int i = 0; i < this.arrayMaterials.Count; i++)
            {
                MagicMaterial m = (MagicMaterial)this.arrayMaterials[i];
                int xpos = m.xpos;
                int ypos = m.ypos;
                if (this.matrixTexture[xpos, ypos] == null
                    && this.matrixContent[xpos, ypos] == null)
                {
                    this.matrixTexture[xpos, ypos] = Globals.LoadResource("materials/" + m.resid);
                    this.matrixContent[xpos, ypos] = m;
                }
                else
                {
                    Debug.Log("matrix cell for material is not empty. xpos=" + xpos + ";ypos=" + ypos);
                    Utils.WriteLog(
                        "matrix cell for city is not empty. mapid=" + MapId + ";xpos=" + xpos + ";ypos=" + ypos, 
                                   LogLevel.Warning);
                }
            }
            for (int i = 0; i < this.arrayMonsters.Count; i++)
            {
                Monster m = (Monster)this.arrayMonsters[i];
                int xpos = m.xpos;
                int ypos = m.ypos;
                // The rank is recomputed from monid before the icon path is built, so the stored
                // rank always follows the monster id.
                m.rank = Monster.GetRankByMonsterId(m.monid);
                if (this.matrixTexture[xpos, ypos] == null
                    && this.matrixContent[xpos, ypos] == null)
                {
                    this.matrixTexture[xpos, ypos] = Globals.LoadResource("monsters/default/" + m.rank);
                    this.matrixContent[xpos, ypos] = m;
                }
                else
                {
                    Debug.Log("matrix cell for monster is not empty. xpos=" + xpos + ";ypos=" + ypos);
                    Utils.WriteLog(
                        "matrix cell for city is not empty. mapid=" + MapId + ";xpos=" + xpos + ";ypos=" + ypos,
                                   LogLevel.Warning);
                }
            }
            UpdateFortifiedPoint();
        }

        public void UpdateFortifiedPoint()
        {
            int xCenter = CommonGlobals.X_Desktop / 2;
            int yCenter = CommonGlobals.Y_Desktop / 2;
            // The icon index is used only when the point is created here. Later calls with a
            // different level update the owner fields but keep the existing icon.
            int imgidx = level > 0 ? 1 : 0;
            FortifiedPoint fp = null;
            // A new fortified point is made only when the centre is empty. Another object on the
            // centre keeps the cell, as the earlier item does on any shared cell. The owner fields
            // below are refreshed on every call, so CanBeAttacked sees the current owner.
            if (this.matrixContent[xCenter, yCenter] == null)
            {
                fp = new FortifiedPoint();
                this.matrixContent[xCenter, yCenter] = fp;
                this.matrixTexture[xCenter, yCenter] = Globals.LoadResource("cities/icon/map/" + imgidx);
            }
            else
            {
                fp = this.matrixContent[xCenter, yCenter] as FortifiedPoint;
                if (fp == null)
                {
                    return;
                }
            }
            fp.xpos = xCenter;
            fp.ypos = yCenter;
            fp.mapid = MapId;
            fp.ownerid = ownerId;
            fp.raceId = ownerRace;
        }

        /// <summary>
        /// Resets every hero cell to null, then puts the player's hero back through MoveHeroIn when
        /// it stands on this block. MoveHeroIn also registers that hero in hashHeros if it is
        /// missing.
        /// </summary>
        private void CleanupHerosMatrix()
        {
            for (int i = 0; i < CommonGlobals.X_Desktop; i++)
            {
                for (int j = 0; j < CommonGlobals.Y_Desktop; j++)
                {
                    this.matrixHeros[i, j] = null;
                }
            }
            Hero h = Globals.Me.PlayerHero;
            if (h != null && h.mapid == this.MapId)
            {
                this.MoveHeroIn(h.id, h.xpos, h.ypos);
            }
        }

        /// <summary>
        /// Only the texture and content grids are cleared; the lists that FillResourceMatrix
        /// rebuilds from are kept.
        /// </summary>
        private void CleanupResourcesMatrix()
        {
            for (int i = 0; i < CommonGlobals.X_Desktop; i++)
            {
                for (int j = 0; j < CommonGlobals.Y_Desktop; j++)
                {
                    this.matrixTexture[i, j] = null;
                    this.matrixContent[i, j] = null;
                }
            }
        }

        /// <summary>
        /// 释放map block的资源
        /// </summary>
        public void Dispose()
        {
            // The hero grid is cleared before hashHeros, and the resource grids before the lists.
            // The lists and the table are emptied, not set to null.
            CleanupHerosMatrix();
            CleanupResourcesMatrix();
            this.arrayCities.Clear();
            this.arrayMaterials.Clear();
            this.arrayMonsters.Clear();
            this.arrayGates.Clear();
            this.hashHeros.Clear();
        }
    }
}
