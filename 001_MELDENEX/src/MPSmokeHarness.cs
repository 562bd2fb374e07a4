/*
 * Runs a client-side multiplayer self-test as one coroutine whose checks follow in order: the
 * protocol handshake (with an optional refused first dial and a redial), the loading card, the
 * grid snapshot and animation sync, a refused request, NPC and Pale twins, other players' proxies
 * and remote swings, a kill and respawn, and finally leaving. Each check bumps a pass or fail
 * counter and logs one line. Every wait goes through Until, which records the step name and scales
 * its timeout by the slack factor. Update acts as a watchdog over the whole run, and Finish quits
 * with 0 only when no check failed.
 */
using System;
using System.Collections;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// The -mpsmoke / -mpsmoke-wan harness: a client run that checks the multiplayer session end to
    /// end and quits with 0 when every check passes, else 1.
    /// </summary>
    public class MPSmokeHarness : MonoBehaviour
    {
        /// <summary>
        /// Checked on every read; either flag matches without regard to case.
        /// </summary>
        public static bool IsRequested
        {
            get
            {
                foreach (var a in Environment.GetCommandLineArgs())
                    if (string.Equals(a, "-mpsmoke", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-mpsmoke-wan", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>
        /// Matches only the wan flag, so a plain -mpsmoke run keeps a slack of 1.
        /// </summary>
        static bool Wan
        {
            get
            {
                foreach (var a in Environment.GetCommandLineArgs())
                    if (string.Equals(a, "-mpsmoke-wan", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>
        /// _slack multiplies every timeout, including the watchdog. _step names the current wait so
        /// the watchdog can report where the run stuck. _done stops a second Finish and silences
        /// the watchdog once the run has ended.
        /// </summary>
        int _pass, _fail;
        float _slack = 1f, _deadline;
        string _step = "start";
        bool _done;

        void Awake()
        {
            // A dedicated server only honours CmdSmokeKill (NetPlayer re-checks the flag there).
            if (Net.Headless) { Debug.Log("[MPSmoke] server side: smoke kills are honoured."); enabled = false; return; }
            // The same run against a remote address gets twice the time for every wait.
            if (Wan) _slack = 2f;
            // Real time, so a changed timeScale does not stretch it: the watchdog fires 150 s
            // after Awake locally, or 300 s with -mpsmoke-wan.
            _deadline = Time.realtimeSinceStartup + 150f * _slack;
            // The card's hold is skipped; its other phases still run.
            LoadingScreen.MinSecondsOverride = 0f;
            Debug.Log($"[MPSmoke] {(Wan ? "wan" : "local")} run as {Net.Mode} against {(Net.Mode == NetMode.Client ? Net.ConnectAddress : "127.0.0.1")}:{Net.Port}");
            StartCoroutine(Run());
        }

        void Update()
        {
            // After the deadline the run logs one failed check naming the stuck step; Finish then
            // quits with 1, because _fail is now above zero.
            if (_done || Time.realtimeSinceStartup < _deadline) return;
            Check($"watchdog: run finished within {150f * _slack:0}s (stuck at '{_step}')", false);
            Finish();
        }

        void Check(string what, bool ok, string detail = null)
        {
            if (ok) _pass++; else _fail++;
            Debug.Log($"[MPSmoke] {(ok ? "PASS" : "FAIL")} {what}" + (string.IsNullOrEmpty(detail) ? "" : " - " + detail));
        }

        void Finish()
        {
            // Both the watchdog and the end of Run can reach this; only the first call logs and
            // quits.
            if (_done) return;
            _done = true;
            Debug.Log($"[MPSmoke] {_pass} passed, {_fail} failed - exit {(_fail == 0 ? 0 : 1)}");
            Application.Quit(_fail == 0 ? 0 : 1);
        }

        /// <summary>
        /// Waits one frame at a time until cond holds or the scaled time runs out, and does not say
        /// which happened; every caller re-tests its condition in the Check that follows. With
        /// slack 2, a 10 s wait lasts up to 20 s.
        /// </summary>
        IEnumerator Until(string step, Func<bool> cond, float seconds)
        {
            _step = step;
            float end = Time.realtimeSinceStartup + seconds * _slack;
            while (!cond() && Time.realtimeSinceStartup < end) yield return null;
        }

        IEnumerator Run()
        {
            bool client = Net.Mode == NetMode.Client;
            // Run needs the client manager for Started and StopConnection; without it nothing can
            // be tested, so one failure ends the run.
            var cm = NetBoot.Manager != null ? NetBoot.Manager.ClientManager : null;
            if (cm == null) { Check("network started", false, "NetBoot.Manager is null"); Finish(); yield break; }
            // The number of hellos this process should have sent: 1, or 2 after a refused dial and
            // a redial.
            int dials = 1;

            // -protocol-override: the first dial must be refused, then a clean redial accepted.
            int claim = Net.ProtocolOverride;
            // With an override, the first answer must be a failure that carries the claimed
            // protocol number.
            if (claim > 0)
            {
                yield return Until("rejected dial", () => ProtocolAuthenticator.LastResult != null || SessionWatch.LastEnd != null, 40f);
                var r = ProtocolAuthenticator.LastResult;
                Check($"protocol p{claim} rejected", r != null && !r.Value.passed && r.Value.clientProtocol == claim,
                    r != null ? ProtocolAuthenticator.LastResultText : "no answer");
                // A host only waits for its loopback link to stop; a client also waits for the
                // session end to be recorded.
                yield return Until("rejected link closed", () => !cm.Started && (!client || SessionWatch.LastEnd != null), 10f);
                if (client) Check("rejected dial ends as Rejected", SessionWatch.LastEnd == GameBootstrap.SessionEnd.Rejected,
                    $"{SessionWatch.LastEnd}: {SessionWatch.LastText}");
                else Check("rejected loopback link closed", !cm.Started);
                // The override is cleared before the redial so that the new hello carries the real
                // protocol; clearing the stored results makes the next wait see the new answer
                // rather than the stale refusal.
                Net.ClearProtocolOverride();
                ProtocolAuthenticator.ClearResult();
                SessionWatch.ClearResult();
                NetBoot.RedialClient();
                dials = 2;
            }

            // A client's dial also ends on a session result (CannotReach after 15 s).
            yield return Until("accepted dial", () => ProtocolAuthenticator.LastResult != null || SessionWatch.LastEnd != null, 40f);
            var ok = ProtocolAuthenticator.LastResult;
            Check("protocol p1 accepted", ok != null && ok.Value.passed && ok.Value.serverProtocol == 1,
                ok != null ? ProtocolAuthenticator.LastResultText : SessionWatch.LastEnd != null ? $"{SessionWatch.LastEnd}: {SessionWatch.LastText}" : "no answer");
            // With an override the count must reach 2, one refused hello and one accepted.
            Check($"one hello per dial ({dials})", ProtocolAuthenticator.HelloCount == dials, $"HelloCount={ProtocolAuthenticator.HelloCount}");
            // The server's counters live in this process only on a host.
            if (Net.ServerRole)
                Check("server counted the answers", ProtocolAuthenticator.AcceptCount == 1 && ProtocolAuthenticator.RejectCount == dials - 1,
                    $"accept={ProtocolAuthenticator.AcceptCount} reject={ProtocolAuthenticator.RejectCount}");
            // Every later step needs an accepted session, so a refused or missing answer ends the
            // run here.
            if (ok == null || !ok.Value.passed) { Finish(); yield break; }

            yield return Until("loading card", () => Player.Local != null && Player.Local.Net != null && LoadingScreen.Dismissed, 60f);
            Check("loading card shown and brought down by its chain", LoadingScreen.EverShown && LoadingScreen.Dismissed && !LoadingScreen.DismissedByCap,
                $"shown {LoadingScreen.ShownSeconds:0.0}s: {LoadingScreen.PhaseLog.Trim()}");
            if (client) Check("connect issued after the art loaded", LoadingScreen.ConnectGatedOnArt);
            var me = Player.Local != null ? Player.Local.Net : null;
            if (me == null) { Check("local player spawned", false); Finish(); yield break; }

            if (client)
            {
                yield return Until("grid snapshot", () => NetGrid.Instance != null && NetGrid.Instance.SnapshotComplete, 20f);
                Check("grid snapshot complete", NetGrid.Instance != null && NetGrid.Instance.SnapshotComplete,
                    NetGrid.Instance != null ? $"{NetGrid.Instance.LastSnapshotCells} cells applied" : "no NetGrid");
            }

            // The owner's local byte must come back through the synced AnimState.
            yield return Until("anim state", () => me.AnimState.Value == me.LocalAnimByte, 10f);
            Check("owner's anim byte came back in AnimState", me.AnimState.Value == me.LocalAnimByte,
                $"local={me.LocalAnimByte} synced={me.AnimState.Value}");

            // An item id that does not exist, so the server must refuse and send a reason.
            me.CmdDevGive("mpsmoke_no_such_item", 1);
            yield return Until("deny reason", () => !string.IsNullOrEmpty(me.LastDenyReason), 10f);
            Check("refused request brought its reason", !string.IsNullOrEmpty(me.LastDenyReason), me.LastDenyReason);

            // A remote client shows every NPC and Pale through a twin; a Pale twin needs the art bundle.
            if (client)
            {
                // Null entries pass TrueForAll, so the count test is what demands at least one
                // NPC.
                yield return Until("NPC twins", () => NetNPC.All.Count > 0 && NetNPC.All.TrueForAll(n => n == null || n.HasTwinVisual), 10f);
                Check("NPC twins built", NetNPC.All.Count > 0 && NetNPC.All.TrueForAll(n => n == null || n.HasTwinVisual), $"{NetNPC.All.Count} NPCs");
                if (CharacterLibrary.BodyCount > 0)
                {
                    yield return Until("Pale twins", () => NetPale.All.TrueForAll(p => p == null || p.HasTwinVisual), 15f);
                    Check("Pale twins rigged", NetPale.All.Count > 0 && NetPale.All.TrueForAll(p => p == null || p.HasTwinVisual), $"{NetPale.All.Count} Pale");
                }
                else Debug.Log($"[MPSmoke] SKIP Pale twin rigs: no art bundle ({NetPale.All.Count} Pale)");
            }

            // Other players: a proxy body each, and this player's swings reach them (each harness
            // client swings, so two of them see each other's).
            var others = NetPlayer.All.FindAll(p => p != null && p != me);
            if (others.Count > 0)
            {
                Check("other players have proxies", others.TrueForAll(p => p.HasProxyVisual), $"{others.Count} other(s)");
                if (CharacterLibrary.BodyCount > 0)
                    Check("other players' bodies attached", others.TrueForAll(p => p.HasBodyVisual));
                _step = "remote swing";
                float end = Time.realtimeSinceStartup + 15f * _slack;
                // Swings at least three times, then keeps swinging once a second until some other
                // player's swing counter is above zero or 15 s (scaled) have passed. Each swing
                // aims straight up from 1.6 m above the player, with slot -1.
                for (int n = 0; (n < 3 || !others.Exists(p => p.RemoteSwingFxCount > 0)) && Time.realtimeSinceStartup < end; n++)
                {
                    me.CmdAttack(me.transform.position + Vector3.up * 1.6f, Vector3.up, -1);
                    yield return new WaitForSecondsRealtime(1f);
                }
                Check("another player's swing played here", others.Exists(p => p.RemoteSwingFxCount > 0));
            }
            else Debug.Log("[MPSmoke] SKIP proxies and remote attack effects: no other player in the session");

            // CmdSmokeKill: the server kills only when it runs the harness too.
            if (Net.ServerRole) Check("the local player is the nearest living", NetPlayer.NearestLiving(me.transform.position) == me);
            me.CmdSmokeKill();
            // A server started without the harness ignores the kill, so the run goes on after the
            // 8 s wait.
            yield return Until("smoke kill", () => Player.Local.IsDead, 8f);
            if (Player.Local.IsDead)
            {
                Check("smoke kill came back as death", true);
                // A nonzero byte is what marks the dead pose here, so the initial zero cannot
                // pass.
                yield return Until("dead anim state", () => me.LocalAnimByte != 0 && me.AnimState.Value == me.LocalAnimByte, 10f);
                Check("dead pose came back in AnimState", me.AnimState.Value == me.LocalAnimByte && me.LocalAnimByte != 0,
                    $"local={me.LocalAnimByte} synced={me.AnimState.Value}");
                if (Net.ServerRole) Check("a dead player is not the nearest living", NetPlayer.NearestLiving(me.transform.position) != me);
                me.CmdRespawn();
                yield return Until("respawn", () => !Player.Local.IsDead, 10f);
                Check("respawned", !Player.Local.IsDead);
            }
            else if (Net.ServerRole) Check("smoke kill came back as death", false);
            else Debug.Log("[MPSmoke] SKIP death and respawn: the server ignored CmdSmokeKill (it runs without -mpsmoke)");

            // Leaving: with results wanted, the drop ends the session as Lost and back to the menu.
            if (client)
            {
                // Set before the drop, so the disconnect is recorded as a session result that the
                // wait below can read.
                SessionWatch.HarnessWantsResults = true;
                cm.StopConnection();
                yield return Until("leave", () => SessionWatch.LastEnd != null && NetBoot.Manager == null, 10f);
                Check("leaving ends the session as Lost", SessionWatch.LastEnd == GameBootstrap.SessionEnd.Lost && NetBoot.Manager == null,
                    $"{SessionWatch.LastEnd}: {SessionWatch.LastText}");
            }
            Finish();
        }
    }
}
