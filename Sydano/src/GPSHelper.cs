/*
 * Converts GPS coordinates into a map block and cell, and moves the player's hero there when the
 * block changes. Coordinates arrive two ways: UpdateGPS parses a "longitude#latitude" string, and
 * Update reads the global player latitude and longitude every 30 seconds of game time. Both paths
 * call SetHeroPosition only when the computed map id differs from the hero's current one, so moves
 * within one block are ignored.
 */
using UnityEngine;
using Sydano.Common;
using Sydano.Common.Client;

public class GPSHelper : MonoBehaviour {

    private float lastTime;

    // Use this for initialization
    void Start() {
        // Backdating by 100 seconds makes the first Update already exceed the 30-second gap, so a
        // check runs on the first frame.
        lastTime = Time.time - 100;
    }

    public void UpdateGPS(string loc) {
        string mapid;
        int xpos, ypos;

        string[] parts = loc.Split('#');
        double longitude = double.Parse(parts[0]);
        double latitude = double.Parse(parts[1]);
        Utils.WriteLog("UpdateGPS=" + loc, LogLevel.Info);
        Utils.LonLat2MapIdxPos(latitude, longitude, out mapid, out xpos, out ypos);

        Hero h = Globals.Me.PlayerHero;
        if (h != null) {
            if (mapid != h.mapid) {
                Globals.mapAgent.SetHeroPosition(h.id, mapid, xpos, ypos);
                Utils.WriteLog("UpdateGPS->SetHeroPosition:mapid=" + mapid + ",xpos=" + xpos + ",ypos=" + ypos, LogLevel.Info);
            }
        }
    }

    // Update is called once per frame
    void Update() {

        float time = Time.time;
        if (time - lastTime > 30) {
            lastTime = time;

            string mapid;
            int xpos, ypos;

            Utils.LonLat2MapIdxPos(Globals.playerLatitude, Globals.playerLongitude, out mapid, out xpos, out ypos);

            Hero h = Globals.Me.PlayerHero;
            if (h != null) {
                if (mapid != h.mapid) {
                    Globals.mapAgent.SetHeroPosition(h.id, mapid, xpos, ypos);
                    Utils.WriteLog("GPSHelper call SetHeroPosition:mapid=" + mapid + ",xpos=" + xpos + ",ypos=" + ypos, LogLevel.Info);
                }
            }
        }
    }
}
