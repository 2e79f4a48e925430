/*
 * Runs an owner-side loop that, on a timer, finds public player-built chests within a radius,
 * picks one equipable, non-stackable item that passes the per-category tier cutoffs, removes it,
 * and pays its salvage into this piece's own container. Settings, the bonus stamp, counters and
 * status all live in the piece's ZDO under hashed keys, so every client reads the same state, and
 * only the owner writes them. Update throttles Tick; Tick re-reads settings, rescans at most every
 * ten seconds, claims a chest's ownership before touching it, and stops after one item. Explain
 * runs the same Usable and Matches tests to build a readable report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PritaNex
{
    public class ShredderPiece : MonoBehaviour
    {
        /// <summary>
        /// Registry of live instances. Awake adds a shredder only when it has a ZDO, and OnDestroy
        /// removes it.
        /// </summary>
        internal static readonly List<ShredderPiece> All = new List<ShredderPiece>();

        /// <summary>
        /// Builds n ZDO keys by appending the index to the prefix. For example, ("lynx_shr_cut", 5)
        /// hashes "lynx_shr_cut0" through "lynx_shr_cut4". A stable hash gives every client the
        /// same keys.
        /// </summary>
        private static int[] MakeKeys(string prefix, int n)
        {
            var k = new int[n];
            for (int i = 0; i < n; i++) k[i] = (prefix + i).GetStableHashCode();
            return k;
        }

        /// <summary>
        /// One cutoff key per category, indexed like ShredSettings.Cut and the Cat value that
        /// Matches uses as s.Cut[(int)cat].
        /// </summary>
        private static readonly int[] KCut = MakeKeys("lynx_shr_cut", 5);
        private static readonly int KRadius = "lynx_shr_radius".GetStableHashCode();
        private static readonly int KRarity = "lynx_shr_rarity".GetStableHashCode();   // max PoV rarity processed (0..2)
        private static readonly int KPaused = "lynx_shr_paused".GetStableHashCode();
        /// <summary>
        /// Five bonus fractions, one per color tier, written by StampBonus and read back by Bonus.
        /// </summary>
        private static readonly int[] KBonus = MakeKeys("lynx_shr_bonus", 5);
        private static readonly int KBonusBy = "lynx_shr_bonus_by".GetStableHashCode();
        /// <summary>
        /// Set once a bonus stamp exists, so Start stamps only the first time. A saved settings
        /// packet can still overwrite the stamp.
        /// </summary>
        private static readonly int KBonusSet = "lynx_shr_bonus_set".GetStableHashCode();
        private static readonly int KCount = "lynx_shr_count".GetStableHashCode();
        private static readonly int KLast = "lynx_shr_last".GetStableHashCode();
        private static readonly int KStatus = "lynx_shr_status".GetStableHashCode();
        /// <summary>
        /// Marks that TryKvistLabel has run, so a label is applied at most once per piece.
        /// </summary>
        private static readonly int KKvistDone = "lynx_shr_kvist_done".GetStableHashCode();

        /// <summary>
        /// Layers searched by the OverlapSphere in both Rescan and Explain.
        /// </summary>
        private static readonly int PieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "Default_small");

        /// <summary>
        /// Filled by Rescan and walked by Tick. Between rescans it can hold chests that are gone or
        /// changed, which is why Usable re-tests each one.
        /// </summary>
        private readonly List<Container> _candidates = new List<Container>();
        /// <summary>
        /// Time.time at which this piece claimed each chest's ZDO. Tick leaves a chest alone for
        /// two seconds after its claim.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _claimedAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Shared scratch list for StationNear. It is cleared before every station query.
        /// </summary>
        private static readonly List<CraftingStation> _stations = new List<CraftingStation>();
        /// <summary>
        /// Seconds until the next Tick. It is reset to Cfg.Interval whenever it runs out.
        /// </summary>
        private float _workTimer;
        /// <summary>
        /// Seconds until the next Rescan. RPC_Settings zeroes it to force a scan on the next tick.
        /// </summary>
        private float _scanTimer;
        /// <summary>
        /// Candidate index where the next tick starts, so work is spread across chests.
        /// </summary>
        private int _rotate;

        internal ZNetView NView { get; private set; }
        internal Container Container { get; private set; }
        internal Piece Piece { get; private set; }
        internal ShredderVisual Visual { get; private set; }

        /// <summary>
        /// When the ZNetView or its ZDO is missing, no RPCs are registered and the piece stays out
        /// of All. Valid stays false, so Update does no work.
        /// </summary>
        private void Awake()
        {
            NView = GetComponent<ZNetView>();
            Container = GetComponent<Container>();
            Piece = GetComponent<Piece>();
            Visual = GetComponent<ShredderVisual>();
            if (NView == null || NView.GetZDO() == null) return;
            NView.Register<ZPackage>("PritaNex_Settings", RPC_Settings);
            NView.Register<string>("PritaNex_Fx", RPC_Fx);
            All.Add(this);
            // A random first delay of 1 to 3 seconds keeps shredders that load together from
            // ticking on the same frame.
            _workTimer = UnityEngine.Random.Range(1f, 3f);
        }

        private void Start()
        {
            // Only the owner writes defaults, so a reading client never races the owner over the
            // ZDO.
            if (!Valid || !NView.IsOwner()) return;
            var z = NView.GetZDO();
            // Writes the default radius when none is stored, so the ZDO holds a real radius from
            // the start.
            if (z.GetFloat(KRadius, 0f) <= 0f) z.Set(KRadius, Cfg.DefaultRadius);

            // Stamp the builder's PoV bonus chances once, when the creator builds it. The shredder then
            // rolls with these instead of luck, however many players are instanced in or stand next to it.
            if (!z.GetBool(KBonusSet, false) && Compat.Pov && Piece != null && Piece.IsCreator() && Player.m_localPlayer != null)
                StampBonus(z, Compat.LocalBonusChances(), Player.m_localPlayer.GetPlayerName());

            // Tick calls this again for pieces that load before Compat.Kvist is true or before
            // ownership arrives.
            TryKvistLabel(z);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (SettingsUI.Target == this) SettingsUI.Close();
        }

        /// <summary>
        /// Every ZDO accessor checks this first and falls back to a default when it is false.
        /// </summary>
        internal bool Valid => NView != null && NView.IsValid() && NView.GetZDO() != null;

        // ---------------- settings ----------------

        internal ShredSettings ReadSettings()
        {
            // Each value is clamped so bad ZDO data never reaches Tick. A radius of zero or less
            // means unset and becomes Cfg.DefaultRadius. The result is then held to
            // 2..Cfg.MaxRadius, so a stored 0.5 reads back as 2.
            var s = new ShredSettings();
            if (!Valid) return s;
            var z = NView.GetZDO();
            for (int i = 0; i < s.Cut.Length; i++) s.Cut[i] = Mathf.Clamp(z.GetInt(KCut[i], 0), 0, Tiers.Max);
            s.Radius = z.GetFloat(KRadius, 0f);
            if (s.Radius <= 0f) s.Radius = Cfg.DefaultRadius;
            s.Radius = Mathf.Clamp(s.Radius, 2f, Cfg.MaxRadius);
            s.MaxRarity = Mathf.Clamp(z.GetInt(KRarity, 0), 0, 2);          // safe default: normal gear only
            s.Paused = z.GetBool(KPaused, false);
            return s;
        }

        internal void SendSettings(ShredSettings s)
        {
            // Packet layout is the settings, a stamp flag, five bonus floats, then the sender's
            // name. RPC_Settings must read them in exactly this order.
            if (!Valid) return;
            var p = new ZPackage();
            s.Write(p);
            // PoV bonus stamp: the client you are on when you save is the builder. Every copy of the
            // shredder then rolls with this snapshot, independent of who else is instanced nearby.
            var bonus = Compat.Pov ? Compat.LocalBonusChances() : new float[5];
            p.Write(Compat.Pov);
            for (int i = 0; i < 5; i++) p.Write(bonus[i]);
            // With no local player an empty name is sent, and the log then shows "someone".
            p.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
            NView.InvokeRPC("PritaNex_Settings", p);
        }

        private void RPC_Settings(long sender, ZPackage p)
        {
            // Settings are edited around the local player, who is usually NOT the owner of this piece.
            // Only persist them if it is; otherwise the owner's next sync reverts what the player set.
            if (!Valid || !NView.IsOwner()) return;
            // The read order mirrors SendSettings. Any mismatch would shift every later field.
            var s = ShredSettings.Read(p);
            bool stampBonus = p.ReadBool();
            var bonus = new float[5];
            for (int i = 0; i < 5; i++) bonus[i] = p.ReadSingle();
            string by = p.ReadString();
            var z = NView.GetZDO();
            // Values are clamped again on the write side, because the packet can come from any
            // peer.
            for (int i = 0; i < s.Cut.Length; i++) z.Set(KCut[i], Mathf.Clamp(s.Cut[i], 0, Tiers.Max));
            z.Set(KRadius, Mathf.Clamp(s.Radius, 2f, Cfg.MaxRadius));
            z.Set(KRarity, Mathf.Clamp(s.MaxRarity, 0, 2));
            z.Set(KPaused, s.Paused);
            if (stampBonus) StampBonus(z, bonus, by);
            // Zeroing the scan timer makes the next Tick rescan with the new radius instead of
            // waiting up to ten seconds.
            _scanTimer = 0f;
            Plugin.Log.LogInfo($"Shredder settings saved by {(string.IsNullOrEmpty(by) ? "someone" : by)}: " +
                               $"{DescribeCuts(s)}, radius {s.Radius:0}m{(s.Paused ? ", paused" : "")}");
        }

        /// <summary>
        /// Writes all five fractions and the builder's name (null becomes empty), then sets
        /// KBonusSet so Start will not stamp over it.
        /// </summary>
        private static void StampBonus(ZDO z, float[] bonus, string by)
        {
            for (int i = 0; i < 5; i++) z.Set(KBonus[i], bonus[i]);
            z.Set(KBonusBy, by ?? "");
            z.Set(KBonusSet, true);
        }

        /// <summary>The build-time PoV drop bonus (fraction per color tier), from ZDO. Zeros if unset.</summary>
        internal float[] Bonus()
        {
            // Returns a new five-element array each call. It holds zeros when the piece is invalid
            // or never stamped, and Tick hands it to Salvage.Returns.
            var b = new float[5];
            if (!Valid) return b;
            var z = NView.GetZDO();
            for (int i = 0; i < 5; i++) b[i] = z.GetFloat(KBonus[i], 0f);
            return b;
        }
        internal string BonusBy => Valid ? NView.GetZDO().GetString(KBonusBy, "") : "";

        /// <summary>
        /// Read-only views of ZDO fields for UI. Each falls back to a default when the piece is
        /// invalid.
        /// </summary>
        internal int ShreddedCount => Valid ? NView.GetZDO().GetInt(KCount, 0) : 0;
        internal string LastShredded => Valid ? NView.GetZDO().GetString(KLast, "") : "";
        internal Status CurrentStatus => Valid ? (Status)NView.GetZDO().GetInt(KStatus, 0) : Status.Idle;

        /// <summary>
        /// Lists only enabled categories. For example, Cut {0,3,0,0,0} yields one entry,
        /// CatNames[1]&lt;=Tiers.Name(3), and all zeros yields "all categories Off".
        /// </summary>
        private static string DescribeCuts(ShredSettings s)
        {
            var parts = new List<string>();
            for (int i = 0; i < s.Cut.Length; i++)
                if (s.Cut[i] > 0) parts.Add($"{Salvage.CatNames[i]}<={Tiers.Name(s.Cut[i])}");
            return parts.Count > 0 ? string.Join(", ", parts) : "all categories Off";
        }

        // ---------------- Kvist cross-labelling ----------------

        private void TryKvistLabel(ZDO zdo)
        {
            // Stops when Compat.Kvist is off or the piece is already done.
            if (!Compat.Kvist || zdo.GetBool(KKvistDone, false)) return;
            // Only add a label if the player has not put one of their own on it.
            if (string.IsNullOrEmpty(zdo.GetString(Compat.KvistLabel, "")))
            {
                zdo.Set(Compat.KvistLabel, "sort_me");     // pin a name Kvist can pick out
                Compat.KvistIndexChanged();                // and tell Kvist to go and sort it
                Plugin.Log.LogInfo("Shredder output chest labelled 'sort me' for Kvist");
            }
            // Set even when the player's own label was kept, so a later pass never replaces it.
            zdo.Set(KKvistDone, true);
        }

        // ---------------- the work loop ----------------

        private void Update()
        {
            // Both timers fall every frame, but only the work timer gates Tick. By the first tick
            // after ten seconds, a rescan is due.
            if (!Valid || !NView.IsOwner()) return;
            _workTimer -= Time.deltaTime;
            _scanTimer -= Time.deltaTime;
            if (_workTimer > 0f) return;
            // The timer is reset before Tick, so a tick that throws still waits a full interval
            // before the next try.
            _workTimer = Cfg.Interval;

            try { Tick(); }
            catch (Exception ex) { Plugin.Log.LogError("Shredder tick failed: " + ex); }
        }

        /// <summary>
        /// Writes only on change, so an unchanged status causes no ZDO update. The -1 default means
        /// an unset key is always written, whatever the status.
        /// </summary>
        private void SetStatus(Status s)
        {
            var z = NView.GetZDO();
            if (z.GetInt(KStatus, -1) != (int)s) z.Set(KStatus, (int)s);
        }

        private void Tick()
        {
            // Retries the label for pieces whose Start ran before Compat.Kvist was ready.
            if (Compat.Kvist && !NView.GetZDO().GetBool(KKvistDone, false)) TryKvistLabel(NView.GetZDO());

            ShredSettings s = ReadSettings();

            // Matching is re-checked every tick against settings that are re-read every tick, so a change
            // made in the UI takes effect on the next tick with no refresh and no waiting for a rescan.
            if (s.Paused) { SetStatus(Status.Paused); return; }

            // Idle means no category has a cutoff above Off. It is checked before scanning, so
            // nothing runs with everything Off.
            bool any = false;
            foreach (int c in s.Cut) any |= c > 0;
            if (!any) { SetStatus(Status.Idle); return; }

            // Re-scan periodically: one Physics.OverlapSphere per scan. Saving settings resets the timer,
            // so a radius edit is picked up on the next pass.
            if (_scanTimer <= 0f) { Rescan(s.Radius); _scanTimer = 10f; }
            // Reported when the last scan found no eligible chest.
            if (_candidates.Count == 0) { SetStatus(Status.NothingToDo); return; }

            // With no Piece the creator is 0, and Usable then rejects every chest.
            long creator = Piece != null ? Piece.GetCreator() : 0L;
            float share = Compat.Share();
            // Snapshot taken when the builder placed this piece. Using it (instead of whoever is local at
            // this moment) is what keeps the rate identical for every user of an always-instanced server.
            float[] bonus = Compat.Pov ? Bonus() : null;
            Inventory output = Container.GetInventory();
            int n = _candidates.Count;

            // Limits ownership claims to one per tick, across all candidates.
            bool claimedThisTick = false;
            for (int k = 0; k < n; k++)
            {
                // Rotate the start so a chest that keeps holding un-fittable leftover cannot starve the rest.
                Container c = _candidates[(_rotate + k) % n];
                // Usable is re-run here because chests can move, close, change privacy or vanish
                // between rescans.
                if (!Usable(c, creator, s.Radius, out string skipWhy))
                {
                    if (Cfg.Verbose && skipWhy != null) Plugin.Log.LogInfo($"skip {Where(c)}: {skipWhy}");
                    continue;
                }

                // Another peer owns this chest's ZDO, so take ownership of it first. At most one takeover
                // per tick; a chest taken over recently is left alone for a moment before its contents
                // are touched, so the ownership change can settle.
                var cNv = c.GetComponent<ZNetView>();
                // A chest owned by another peer is claimed, not read this tick.
                if (!cNv.IsOwner())
                {
                    if (!claimedThisTick)
                    {
                        cNv.ClaimOwnership();
                        _claimedAt[cNv.GetZDO().m_uid] = Time.time;
                        claimedThisTick = true;
                    }
                    continue;   // contents are read on a later tick, once we really are its owner
                }
                // Owned, but claimed less than two seconds ago, so it is skipped for now.
                if (_claimedAt.TryGetValue(cNv.GetZDO().m_uid, out float at) && Time.time - at < 2f) continue;

                Inventory inv = c.GetInventory();
                // Loops over a copy, because Shred removes the item from inv.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (!Matches(item, s, out Recipe recipe, out int tier, out string why))
                    {
                        if (Cfg.Verbose && why != null) Plugin.Log.LogInfo($"  {item.m_shared.m_name} in {Where(c)}: {why}");
                        continue;
                    }
                    List<Payout> pay = Salvage.Returns(item, recipe, share, bonus);
                    // If the salvage does not fit, the whole tick stops with OutputFull. No
                    // smaller item is tried instead.
                    if (!Salvage.Fits(output, pay)) { SetStatus(Status.OutputFull); return; }

                    Shred(c, inv, item, tier, pay);
                    // The next tick starts at the chest after this one. For example, with n=4,
                    // _rotate=1 and k=2, chest 3 was used and _rotate becomes (1+2+1)%4=0.
                    _rotate = (_rotate + k + 1) % Math.Max(1, n);
                    SetStatus(Status.Working);
                    return;     // one item per Interval
                }
            }
            // Reached when every candidate was skipped, claimed, or held nothing that matched.
            SetStatus(Status.NothingToDo);
        }

        private void Shred(Container from, Inventory inv, ItemDrop.ItemData item, int tier, List<Payout> pay)
        {
            // Names are taken before removal. The prefab name is used for the effect and the
            // localized name for the log and KLast.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            string display = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;

            // If removal fails, nothing is paid and no counter changes.
            if (!inv.RemoveItem(item)) return;
            // Pays into this piece's container, passing a point 1.2 m in front of and 1 m above
            // it.
            Salvage.Pay(Container.GetInventory(), pay, transform.position + transform.forward * 1.2f + Vector3.up);

            ZDO z = NView.GetZDO();
            // Running total shown by ShreddedCount.
            z.Set(KCount, z.GetInt(KCount, 0) + 1);
            z.Set(KLast, display);
            Plugin.Log.LogInfo($"Shredded {display} (q{item.m_quality}, {Tiers.Name(tier)}) from {Where(from)} -> {Salvage.Describe(pay)}");
            // Sent to everybody so each peer, the owner included, plays the effect.
            NView.InvokeRPC(ZNetView.Everybody, "PritaNex_Fx", prefab);
        }

        private void RPC_Fx(long sender, string itemPrefab)
        {
            // Purely visual. A peer without ShredderVisual ignores the call.
            if (Visual != null) Visual.PlayShred(itemPrefab);
        }

        private string Where(Container c)
        {
            // Produces text such as "<localized name> @3.4m" for logs and Explain.
            if (c == null) return "?";
            string n = c.m_name;
            if (Localization.instance != null) n = Localization.instance.Localize(n);
            return $"{n} @{Vector3.Distance(c.transform.position, transform.position):0.0}m";
        }

        // ---------------- scanning ----------------

        private void Rescan(float radius)
        {
            // A container can own several colliders, so seen keeps one entry each. Triggers are
            // included. These filters are cheap and stable, and Tick re-tests everything else
            // through Usable.
            _candidates.Clear();
            var seen = new HashSet<Container>();
            Collider[] hits = Physics.OverlapSphere(transform.position, radius, PieceMask, QueryTriggerInteraction.Collide);
            foreach (Collider h in hits)
            {
                var c = h != null ? h.GetComponentInParent<Container>() : null;
                if (c == null || c == Container || !seen.Add(c)) continue;
                if (c.m_privacy != Container.PrivacySetting.Public) continue;   // never take from private/locked chests
                if (Compat.IsDrawer(c.gameObject)) continue;                    // not a sortable chest
                if (Compat.IsKvistNest(c.gameObject)) continue;                 // would feed back into Kvist's chests
                if (c.GetComponentInParent<ShredderPiece>() != null) continue;  // another Shredder / its output
                _candidates.Add(c);
            }
            if (Cfg.Verbose) Plugin.Log.LogInfo($"Shredder scan: {_candidates.Count} chests within {radius:0}m ({hits.Length} colliders)");
        }

        /// <summary>Safe to modify right now.</summary>
        private bool Usable(Container c, long creator, float radius, out string why)
        {
            // Checks run in order and the first failure sets why. Only the null and self cases
            // return false with a null why, so Tick logs nothing for them.
            why = null;
            if (c == null || c == Container) return false;
            var nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) { why = "not networked"; return false; }
            if (Vector3.Distance(c.transform.position, transform.position) > radius) { why = "out of range"; return false; }
            if (c.GetComponentInParent<ShredderPiece>() != null) { why = "another Shredder"; return false; }
            if (c.GetComponent<TombStone>() != null || c.GetComponentInParent<TombStone>() != null) { why = "tombstone"; return false; }
            if (c.m_wagon != null || c.GetComponentInParent<Vagon>() != null || c.GetComponentInParent<Ship>() != null) { why = "cart or ship"; return false; }
            if (c.m_rootObjectOverride != null) { why = "part of another object"; return false; }
            if (c.m_privacy != Container.PrivacySetting.Public) { why = "personal chest (never shredded from)"; return false; }

            // Placed by a player, not spawned by the world.
            Piece piece = c.GetComponent<Piece>() ?? c.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) { why = "not a player-built container"; return false; }
            if (Compat.IsKvistNest(c.gameObject)) { why = "Kvist's nest"; return false; }
            if (Compat.IsDrawer(c.gameObject)) { why = "item drawer"; return false; }

            // Both the networked in-use flag and the local state are checked, since either can
            // show the chest is open.
            if (nv.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || c.IsInUse()) { why = "open by a player"; return false; }

            // Asks whether the builder, not the local player, may open this chest.
            if (creator == 0L || !Access.ContainerCheckAccess(c, creator)) { why = "private chest of someone else"; return false; }
            if (!WardAllows(c.transform.position, creator)) { why = "behind a ward the builder can't access"; return false; }
            return true;
        }

        /// <summary>The builder himself, permitted on every ward, or in no ward at all.</summary>
        private static bool WardAllows(Vector3 point, long creator)
        {
            // Failing to list wards blocks the chest, while a null list lets it pass.
            List<PrivateArea> wards;
            try { wards = Access.AllWards(); }
            catch { return false; }
            if (wards == null) return true;          // cannot verify: stay on the already-passed private==Public gate
            foreach (PrivateArea w in wards)
            {
                // Disabled wards and wards not covering the point are ignored.
                if (w == null || !Access.WardEnabled(w) || !Access.WardInside(w, point, 0f)) continue;
                // A ward the builder put there himself never blocks him.
                Piece b = w.GetComponent<Piece>();
                if (b != null && b.GetCreator() == creator) continue;
                // One foreign ward that does not permit the builder is enough to block.
                if (!Access.WardPermitted(w, creator)) return false;
            }
            return true;
        }

        // ---------------- item tests ----------------

        private bool Matches(ItemDrop.ItemData item, ShredSettings s, out Recipe recipe, out int tier, out string why)
        {
            // The out values are set first so every return leaves them defined. Recipe and tier
            // stay filled after later failures, which Explain prints.
            recipe = null;
            tier = Tiers.Unknown;
            why = null;
            ItemDrop.ItemData.SharedData sd = item?.m_shared;
            if (sd == null) return false;
            if (sd.m_maxStackSize > 1 || !item.IsEquipable()) { why = "not gear (stackable or not equipable)"; return false; }

            Cat cat = Salvage.CategoryOf(item);
            if (cat == Cat.None) { why = $"not a shreddable category (item type {sd.m_itemType})"; return false; }
            // Cut is indexed by the category's enum value. A cutoff of 0 means Off.
            int cutoff = s.Cut[(int)cat];
            if (cutoff <= 0) { why = $"{cat} cutoff is Off"; return false; }

            recipe = Salvage.RecipeOf(item);
            if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0)
            { why = "no recipe (disenchant-only items are skipped)"; return false; }

            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : recipe.m_item.name;
            tier = Tiers.ItemTier(prefab, recipe);
            if (tier == Tiers.Never) { why = "BiomeOverrides says Never"; return false; }
            if (tier == Tiers.Unknown) { why = "unknown biome"; return false; }
            // For example, a cutoff of 3 rejects a tier-4 item and accepts tiers up to 3.
            if (tier > cutoff) { why = $"{Tiers.Name(tier)} is above the {Tiers.Name(cutoff)} cutoff"; return false; }

            // The recipe's station must be within the same radius as the chests.
            if (!StationNear(recipe, s.Radius)) { why = "its crafting/repair station isn't within range"; return false; }

            // Per-item PoV protection. Fails closed: if PoV's internals cannot be read, protect the item.
            if (Compat.Pov)
            {
                if (Compat.PovProtectionBroken) { why = "PoV protection checks unavailable: protecting it"; return false; }
                int rarity = Compat.Rarity(item);
                // Negative rarity is treated like unique or legendary and is always protected.
                if (rarity < 0 || rarity >= 3) { why = "unique/legendary (always protected)"; return false; }
                if (rarity > s.MaxRarity) { why = "rarity above the allowed maximum"; return false; }
                if (Compat.HasFilledSocket(item)) { why = "has a socketed gem"; return false; }
                if (Compat.IsUnidentified(item)) { why = "unidentified"; return false; }
            }
            return true;
        }

        /// <summary>A real forge/workbench within range of this piece.</summary>
        private bool StationNear(Recipe r, float radius)
        {
            // Tries the crafting station, then the repair station, and either one in range is
            // enough. A recipe naming neither never passes.
            string station = r.m_craftingStation != null ? r.m_craftingStation.m_name : null;
            string repair = r.m_repairStation != null ? r.m_repairStation.m_name : null;
            if (station == null && repair == null) return false;
            foreach (string sName in new[] { station, repair })
            {
                if (sName == null) continue;
                _stations.Clear();
                CraftingStation.FindStationsInRange(sName, transform.position, radius, _stations);
                if (_stations.Count > 0) return true;
            }
            return false;
        }

        // ---------------- diagnostics ----------------

        internal List<string> Explain()
        {
            // Runs its own OverlapSphere and leaves _candidates and the timers untouched, so it
            // can be called at any time.
            var lines = new List<string>();
            ShredSettings s = ReadSettings();
            long creator = Piece != null ? Piece.GetCreator() : 0L;

            lines.Add($"why: Shredder status={CurrentStatus}, I own it={NView.IsOwner()}, paused={s.Paused}, radius {s.Radius:0}m, " +
                      $"max rarity {s.MaxRarity}, PoV={Compat.Pov}, cutoffs: " +
                      string.Join(", ", Enumerable.Range(0, Salvage.CatCount).Select(i => $"{(Cat)i}={Tiers.Name(s.Cut[i])}")));

            var seen = new HashSet<Container>();
            foreach (Collider h in Physics.OverlapSphere(transform.position, s.Radius, PieceMask, QueryTriggerInteraction.Collide))
            {
                var c = h != null ? h.GetComponentInParent<Container>() : null;
                if (c == null || c == Container || !seen.Add(c)) continue;

                var nv = c.GetComponent<ZNetView>();
                string owner = nv != null && nv.GetZDO() != null
                    ? (nv.IsOwner() ? "owned by this machine" : $"owned by {nv.GetZDO().GetOwner()}")
                    : "no ZDO";
                // Uses the same Usable test as Tick, so the report matches what the loop would do
                // now.
                bool ok = Usable(c, creator, s.Radius, out string skipWhy);
                lines.Add($"  [{Where(c)}] {(ok ? "usable" : "SKIPPED: " + (skipWhy ?? "?"))}, {owner}, {c.GetInventory()?.NrOfItems() ?? 0} items");

                Inventory inv = c.GetInventory();
                if (inv == null) continue;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    // Only non-stackable items are listed. Matches then gives the exact reason for
                    // each.
                    if (item?.m_shared == null || item.m_shared.m_maxStackSize > 1) continue;   // gear only
                    string name = Localization.instance != null ? Localization.instance.Localize(item.m_shared.m_name) : item.m_shared.m_name;
                    string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "?";
                    bool m = Matches(item, s, out Recipe r, out int tier, out string no);
                    string detail = "";
                    // Recipe details are shown whenever Matches found a recipe, even if a later
                    // check rejected the item.
                    if (r != null)
                        detail = $" | tier {Tiers.Name(tier)}, station {r.m_craftingStation?.m_name ?? "none"}/{r.m_repairStation?.m_name ?? "none"}" +
                                 (Compat.Pov ? $", rarity {Compat.Rarity(item)}" : "") +
                                 $", mats: {string.Join(", ", r.m_resources?.Where(rr => rr?.m_resItem != null).Select(rr => $"{rr.m_resItem.name}({Tiers.Name(Tiers.MaterialTierOf(rr.m_resItem.name))}) x{rr.m_amount}+{rr.m_amountPerLevel}/lvl") ?? Enumerable.Empty<string>())}";
                    lines.Add($"    {name} [{prefab}] q{item.m_quality}: {(m ? "WOULD SHRED" : no ?? "no")}{detail}");
                }
            }
            // seen counts every container found except this piece's own.
            if (seen.Count == 0) lines.Add("  no containers found in range");
            return lines;
        }

        internal string StatusLine()
        {
            // The default branch covers Idle and any unknown stored value.
            switch (CurrentStatus)
            {
                case Status.Paused:      return "<color=orange>Paused</color>";
                case Status.OutputFull:  return "<color=red>Output full</color>";
                case Status.Working:     return "<color=#7CFC00>Shredding</color>";
                case Status.NothingToDo: return "Nothing to shred";
                default:                 return "<color=#aaaaaa>Idle: every category is Off</color>";
            }
        }
    }
}
