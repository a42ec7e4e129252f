/*
 * Animates one hero gliding across the map toward a target cell and draws it each GUI frame. The
 * constructor picks the Hero to track, then turns the target and current grid cells into screen
 * rects through MapBlock.GetMapCellRect. Each UI_Draw call moves the current rect up to 3 pixels
 * per axis toward the target, shows a three-frame walk animation coloured by ownership, and adds a
 * name and bars for the local user's heroes. On arrival it writes the target cell into the hero
 * and returns false.
 */
using System;
using UnityEngine;

namespace Sydano.Common.Client
{
    public class MovingHero
    {
        public Hero hero;
        string direction = "left";//left , right
        public string mapid;
        public int targetX;
        public int targetY;
        Rect rcTarget;
        Rect rcCurrent;

        DateTime lastTime;
        int imgIndex = 0;
        Texture imgStop;

        public MovingHero(Hero h, string mapid, int xpos, int ypos)
        {
            imgIndex = 0;
            // For the local user's own heroes, the instance already in the shared table is used
            // when present, read under the table's lock, so position updates land on that shared
            // object.
            if (h.ownerid != Globals.Me.guidUser)
            {
                this.hero = h;
            }
            else
            {
                lock (Globals.Me.hashHeros.SyncRoot)
                {
                    if (Globals.Me.hashHeros.Contains(h.id))
                        this.hero = (Hero)Globals.Me.hashHeros[h.id];
                    else
                        this.hero = h;
                }
            }
            // Both calls read hero, so it must be assigned first; SetCurrentPos also starts the
            // frame timer.
            SetTargetPos(mapid, xpos, ypos);
            SetCurrentPos();
        }


        public long Id
        {
            get
            {
                if (hero != null)
                    return hero.id;
                return 0;
            }
        }

        Rect CurrentPos
        {
            get
            {
                // Each read is one movement step: it returns the rect as it was and then moves
                // rcCurrent 3 pixels per axis, snapping once within 3. With x at 100 and target
                // 91, reads return 100, 97, 94, then 91.
                Rect rc = rcCurrent;
                if (rcCurrent.x > rcTarget.x + 3)
                    rcCurrent.x -= 3;
                else if (rcCurrent.x < rcTarget.x - 3)
                    rcCurrent.x += 3;
                else
                    rcCurrent.x = rcTarget.x;

                if (rcCurrent.y > rcTarget.y + 3)
                    rcCurrent.y -= 3;
                else if (rcCurrent.y < rcTarget.y - 3)
                    rcCurrent.y += 3;
                else
                    rcCurrent.y = rcTarget.y;


                return rc;
            }
        }

        public Texture imgHeroStop
        {
            get
            {
                // Frame 0, loaded once and cached with the facing current at that time. Each moving
                // frame clears the cache, so a hero that stops shows frame 0 of its last facing.
                if (imgStop == null)
                {
                    imgStop = (Texture)Globals.LoadResource(movingPic + "/" + direction + "/" + "0");
                    imgStop.filterMode = FilterMode.Bilinear;
                    imgStop.mipMapBias = -1f;
                }
                return imgStop;
            }
        }

        string movingPic
        {
            get
            {
                string rs;
                if (hero.ownerid == Globals.Me.guidUser)
                    rs = "animations/TroopMove/green";
                else if (hero.raceId == Globals.Me.raceid)
                    rs = "animations/TroopMove/blue";
                else
                    rs = "animations/TroopMove/red";
                return rs;
            }
        }
        Texture imgHero
        {
            get
            {
                // The frame index advances at most once per read, after 100 ms have passed, and
                // wraps over 0 to 2.
                if (DateTime.Now.Subtract(lastTime).TotalMilliseconds > 100)
                {
                    imgIndex++;
                    lastTime = System.DateTime.Now;
                }
                imgIndex = imgIndex % 3;
                // When x already equals the target x, the last facing is kept, so purely vertical
                // moves keep their previous direction.
                if (hero.xpos > targetX)
                    direction = "left";
                else if (hero.xpos < targetX)
                    direction = "right";

                Texture img = (Texture)Globals.LoadResource(movingPic + "/" + direction + "/" + imgIndex);
                img.filterMode = FilterMode.Bilinear;
                img.mipMapBias = -1f;
                imgStop = null;
                return img;
            }
        }


        public void SetTargetPos()
        {
            rcTarget = MapBlock.GetMapCellRect(targetX, targetY);
        }

        public void SetTargetPos(string mapid, int xpos, int ypos)
        {
            this.mapid = mapid;
            targetX = xpos;
            targetY = ypos;
            SetTargetPos();
        }

        public void SetCurrentPos()
        {
            rcCurrent = MapBlock.GetMapCellRect(hero.xpos, hero.ypos);
            lastTime = System.DateTime.Now;
        }

        public bool UI_Draw()
        {
            // Reading CurrentPos here advances the movement, so the speed is 3 pixels per UI_Draw
            // call.
            Rect rc = CurrentPos;
            Texture img = imgHero;
            return UI_Draw(rc, false);
        }

        public bool UI_Draw(Rect rc, bool bStopImg)
        {
            
            Texture img = bStopImg ? imgHeroStop : imgHero;
            GUI.DrawTexture(rc, img); 
            if (hero.ownerid == Globals.Me.guidUser)
            {
                // The active hero's name is drawn in red, other own heroes in white.
                Color c = hero.id == Globals.Me.activeHeroId ? Color.red : Color.white;
                // The title box is three sprite widths wide and centred over the sprite, 30 pixels
                // above it.
                Rect rcTitle = new Rect(rc.x - rc.width, rc.y - 30, rc.width * 3, 30);
                XGUI.Label(rcTitle, hero.name, TextAlignment.Center, Globals.MFont, c);
                drawFoodHP(rc);
            }
            // rc is the rect from before this step, so false comes one call after rcCurrent snaps
            // onto the target. On arrival the target cell becomes the hero's grid position.
            if (Math.Abs(rc.x - rcTarget.x) < 1 && Math.Abs(rc.y - rcTarget.y) < 1)
            {
                hero.xpos = targetX;
                hero.ypos = targetY;
                return false;
            }
            else return true;
        }

        void drawFoodHP(Rect rc)
        {
            float barHeight = 5;
            //food

            Rect rcProg = new Rect(rc.x, rc.y, rc.width, barHeight);
            Texture img = (Texture)Globals.LoadResource(@"materials/3");
            GUI.DrawTexture(new Rect(rcProg.x + rcProg.width - rcProg.height,rcProg.y,rcProg.height,rcProg.height), img, ScaleMode.ScaleToFit);

            // The fill is anchored to the right edge: with width 40 and p 0.25, x moves right by
            // 30 and the width becomes 10.
            float p = (float)hero.food / (float)hero.maxFoodNum;
            rcProg.x = rcProg.x + (1 - p) * rcProg.width;
            rcProg.width = rcProg.width * p;
            img = (Texture)Globals.LoadResource(@"menus/exp");
            GUI.DrawTexture(rcProg, img);
           
            //hp
            Rect rcHp = new Rect(rc.x, rc.y - barHeight, rc.width, barHeight);
            // The troop bar sits one bar height above the food bar and shows empty when the hero
            // has no Troop.
            if (hero.Troop == null)
                p = 0f;
            else
                p = (float)hero.Troop.num / (float)hero.maxTroopNum;
            rcHp.x = rcHp.x + (1 - p) * rcHp.width;
            rcHp.width = rcHp.width * p;
            Texture imgHp = (Texture)Globals.LoadResource(@"menus/hp");
            GUI.DrawTexture(rcHp, imgHp);
            
        }
 
    }
}
