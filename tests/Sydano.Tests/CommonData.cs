/*
 * Builds the XML prototype tables (monster, card and hero types) that the library parses from
 * CommonGlobals, plus one hero record, and runs a loopback HTTP server for tests that fetch over
 * the web. Init must run before any code that reads those tables, and a test that replaces them
 * calls Init again afterwards. Web finds a free port and answers every request on a background
 * task with whatever its reply function returns for the path. It keeps each request for later
 * assertions until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Sydano.Common;

namespace Sydano.Tests
{
    // Small prototype tables the library reads through CommonGlobals, and a local web endpoint.
    static class CommonData
    {
        /// <summary>
        /// Builds one card command in which effect, after and mode are always 0 and possibility is
        /// always 1, so only target, field, value, range, type and turns vary. Enums are written as
        /// their integer values, and value and range use their default ToString, so true is written
        /// as True.
        /// </summary>
        static string Cmd(CommandTarget t, CommandField f, object value, object range, int type, int turns) =>
            $"<cmd><effect>0</effect><after>0</after><target>{(int)t}</target><field>{(int)f}</field><value>{value}</value>" +
            $"<range>{range}</range><type>{type}</type><mode>0</mode><possibility>1</possibility><turns>{turns}</turns></cmd>";

        /// <summary>
        /// Wraps commands in a card prototype named c plus the id, at level 1 with 3 pieces and no
        /// cooldown; cost is the only price it sets.
        /// </summary>
        static string CardXml(int id, CardType type, int cost, string cmds) =>
            $"<card id=\"{id}\"><name>c{id}</name><description>d</description><type>{(int)type}</type><level>1</level>" +
            $"<pieces>3</pieces><cmds>{cmds}</cmds><cd>0</cd><cost>{cost}</cost></card>";

        public static void Init()
        {
            CommonGlobals.commKey = "k";
            CommonGlobals.xmlMonsterType = "<monsters ver=\"1.0\"><monster id=\"10\"><name>m</name><pattack>5</pattack>" +
                "<pdefend>10</pdefend><mattack>0</mattack><mdefend>10</mdefend><gold>1</gold><wood>1</wood><stone>1</stone>" +
                "<iron>1</iron><crystal>1</crystal><growrate>0</growrate><rank>1</rank><hp>100</hp></monster></monsters>";
            // card 1: skill, 50 physical damage to the chosen target and +5 strength to the caster; card 2: armor, +5 defence.
            CommonGlobals.xmlCardType = "<cardtype ver=\"1.0\">" +
                CardXml(1, CardType.Skill, 5, Cmd(CommandTarget.Any, CommandField.Damage, 50, 50, (int)AttackType.Physical, 1) +
                    Cmd(CommandTarget.Me, CommandField.Strength, 5, 0, 0, 3)) +
                CardXml(2, CardType.Armor, 0, Cmd(CommandTarget.Me, CommandField.PhysicalDefend, 5, 0, 0, 99)) +
                // cards 3-5: bleeding on the chosen target, the caster immune to bleeding and poison, the chosen
                // target's damage passed to the caster; card 6: armor, -1 strength to the others on each cast.
                CardXml(3, CardType.Skill, 0, Cmd(CommandTarget.Any, CommandField.Status, true, 0, (int)HeroStatus.BloodFlow, 2)) +
                CardXml(4, CardType.Skill, 0, Cmd(CommandTarget.Me, CommandField.Status, true, 0, (int)HeroStatus.UnBloodPoison, 2)) +
                CardXml(5, CardType.Skill, 0, Cmd(CommandTarget.Any, CommandField.Status, true, 0, (int)HeroStatus.DamageTransfer, 2)) +
                CardXml(6, CardType.Armor, 0, Cmd(CommandTarget.Others, CommandField.Strength, -1, 0, 0, 3)) +
                "</cardtype>";
            // Hero type 3 has maxtroop 200 and growrate 50; a loaded rank-3 hero of this type is
            // expected to report 400 troops and to take its name from here.
            CommonGlobals.xmlHeroType = "<herotype ver=\"1.0\"><hero id=\"3\"><name>Archer</name><raceid>1</raceid>" +
                "<strength>10</strength><intelligence>20</intelligence><agile>30</agile><luck>40</luck><magicpower>50</magicpower>" +
                "<maxtroop>200</maxtroop><maxfood>100</maxfood><invbox>8</invbox><armedbox>3</armedbox><growrate>50</growrate>" +
                "</hero></herotype>";
        }

        /// <summary>
        /// A hero's card instance: id names the instance, cardid points at a prototype in
        /// xmlCardType, and armed is 1 when the card is equipped.
        /// </summary>
        public static string Card(int id, int cardid, int armed) =>
            $"<card><id>{id}</id><ownerid>o</ownerid><heroid>5</heroid><armed>{armed}</armed><cardid>{cardid}</cardid></card>";

        /// <summary>
        /// A full hero record of type 3 on block 11650_6553_0, cell 6,4, the place latitude 0,
        /// longitude 0 maps to; it holds card 1 unarmed and card 2 (armor) armed.
        /// </summary>
        public static string HeroXml(long id) =>
            $"<hero><id>{id}</id><mapid>11650_6553_0</mapid><ownerid>o</ownerid><ownername>Olga</ownername><typeid>3</typeid>" +
            "<exp>450</exp><rank>2</rank><ismain>True</ismain><inbattle>False</inbattle><xpos>6</xpos><ypos>4</ypos>" +
            "<name>Bob</name><isplayer>False</isplayer><raceid>1</raceid><strength>17</strength><intelligence>20</intelligence>" +
            "<agile>30</agile><luck>40</luck><magicpower>60</magicpower><trooptype>10</trooptype><troopnum>120</troopnum>" +
            "<food>1</food><cards>" + Card(1, 1, 0) + Card(2, 2, 1) + "</cards></hero>";
    }

    // A local web endpoint: answers each POST by path and records "path?body".
    sealed class Web : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Every request as path?body in arrival order; the serving task adds to it under a lock on
        /// this list.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public Web(Func<string, string> reply)
        {
            // Binding to port 0 lets the system choose a free port, and stopping at once frees
            // that port for HttpListener to take.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
            t.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Serves one request at a time on a pool thread for as long as the listener is open.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, and that is what ends
                    // this loop.
                    try { c = listener.GetContext(); } catch { return; }
                    // Slashes at both ends are dropped, so a request to /getcardtype is matched as
                    // getcardtype.
                    string path = c.Request.Url.AbsolutePath.Trim('/');
                    lock (Requests) Requests.Add(path + "?" + new StreamReader(c.Request.InputStream).ReadToEnd());
                    // No status is set, so every answer goes out with HttpListener's default 200
                    // and the reply text as its body.
                    byte[] b = Encoding.UTF8.GetBytes(reply(path));
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener stops the serving loop; the recorded requests stay readable.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }
}
