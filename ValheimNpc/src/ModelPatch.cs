/*
 * Loads player house schematics from a config folder, parses their pipe-separated VFH1 text into
 * templates, and registers each one as a settlement module. Reload copies legacy files over,
 * converts foreign formats through ForeignSchematics, parses and ground-aligns every file, and
 * keeps the results in a shared list. Every module built from a template uses the same single
 * house prefab; a template's look travels as its static-parts text. The TemplateHouse component on
 * that prefab reads this text from its ZDO and builds the look from a cached inactive copy.
 * Submitted schematics are stored locally and, on a client, also sent by routed RPC to the server,
 * which limits how often each sender may submit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Plugin = ValheimNpc.Plugin;

namespace ValheimNpc
{
    /// <summary>Схематики домов игроков: файлы .vfhs в BepInEx/config/VikingsForHire/schematics/
    /// (файлы .vfhouse из старой папки переносятся в .vfhs).
    /// Текстовый формат: "VFH1|имя|фракции(0 свой /1 фрист/2 оутлау/3 любые)|полуш_x|полуш_z|кроватей",
    /// дальше строки "S|префаб|x|y|z|ex|ey|ez" (статичные части дома) и "L|префаб|x|y|z|ex|ey|ez"
    /// (постройки, которые становятся слотами модуля поселения).</summary>
    internal static class HouseTemplates
    {
        /// <summary>
        /// Every template module shares this one prefab name, so houses differ only by the template
        /// text they carry, not by prefab.
        /// </summary>
        internal const string HousePrefab = "vnpc_tpl_house";
        /// <summary>
        /// MaxStatic and MaxLive limit templates that have a faction; MaxLive also caps the bed
        /// count.
        /// </summary>
        internal const int MaxStatic = 400;
        internal const int MaxLive = 40;
        /// <summary>
        /// SchematicFiles returns at most this many files, and Store refuses to add a new file once
        /// the folder holds this many.
        /// </summary>
        internal const int MaxFiles = 100;
        /// <summary>
        /// These two limits apply only to faction-0 (visual-only) schematics: total part count, and
        /// the bound for half-size and height.
        /// </summary>
        internal const int SchematicMaxParts = 1500;
        internal const float SchematicMaxSize = 100f;
        internal const string Extension = ".vfhs";
        /// <summary>
        /// Parts may sit up to this many metres outside the half-size footprint before Parse drops
        /// them.
        /// </summary>
        private const float PartMargin = 3f;
        /// <summary>
        /// Seconds a remote sender must wait between accepted RPC submissions.
        /// </summary>
        private const float SubmitCooldown = 30f;

        /// <summary>
        /// Created once in Register; until it exists, AddTemplate lists templates without building
        /// modules for them.
        /// </summary>
        private static GameObject s_prefab;
        /// <summary>
        /// Inactive parent kept across scene loads; cached visuals live under it, so their pieces
        /// stay inactive in the hierarchy.
        /// </summary>
        private static GameObject s_holder;

        /// <summary>
        /// ZDO string key under which a placed house stores its template text; TemplateHouse polls
        /// it.
        /// </summary>
        internal static readonly int DataKey = "vnpc_tpl_data".GetStableHashCode();
        /// <summary>
        /// Template names are unique here because AddTemplate removes any entry with the same name
        /// before adding.
        /// </summary>
        private static readonly List<Template> s_templates = new List<Template>();
        /// <summary>
        /// Names already reported by Normalize, so each template's ground-alignment message is
        /// logged once per session.
        /// </summary>
        private static readonly HashSet<string> s_normalizedLogged = new HashSet<string>();
        /// <summary>
        /// Sender ID mapped to realtimeSinceStartup of that sender's last accepted submission.
        /// </summary>
        private static readonly Dictionary<long, float> s_lastFrom = new Dictionary<long, float>();
        /// <summary>
        /// Stable hash of the template text mapped to its built visual root.
        /// </summary>
        private static readonly Dictionary<int, GameObject> s_visuals = new Dictionary<int, GameObject>();

        internal static string Folder => Path.Combine(Paths.ConfigPath, "VikingsForHire", "schematics");
        private static string OldFolder => Path.Combine(Paths.ConfigPath, "VikingsForHire", "houses");

        /// <summary>Копирует файлы .vfhouse из старой папки в новую как .vfhs (существующие не трогает).</summary>
        private static void MigrateOldFiles()
        {
            // Without a legacy folder there is nothing to migrate.
            if (!Directory.Exists(OldFolder))
                return;
            foreach (var oldFile in Directory.GetFiles(OldFolder, "*.vfhouse"))
            {
                // Old name with the new extension, e.g. hut.vfhouse becomes hut.vfhs in the
                // schematics folder, which Reload creates first.
                string newFile = Path.Combine(Folder, Path.GetFileNameWithoutExtension(oldFile) + Extension);
                // An existing .vfhs wins; copying never overwrites it, and the old file is left in
                // place.
                if (File.Exists(newFile))
                    continue;
                File.Copy(oldFile, newFile);
                Plugin.Log.LogInfo("Схематик перенесён: " + Path.GetFileName(oldFile) + " → " + Path.GetFileName(newFile));
            }
        }

        /// <summary>Все файлы схематиков папки (свои и чужих форматов), по имени, не больше MaxFiles.</summary>
        private static string[] SchematicFiles() =>
            Directory.GetFiles(Folder, "*.vfhs")
                .Concat(Directory.GetFiles(Folder, "*.vfhouse"))
                .Concat(ForeignSchematics.Extensions.SelectMany(ext => Directory.GetFiles(Folder, "*" + ext)))
                .OrderBy(file => file)
                .Take(MaxFiles)
                .ToArray();

        /// <summary>Отпечаток папки (имена, размеры, время записи) — чтобы заметить её изменение.</summary>
        internal static string FolderSignature()
        {
            // Callers can compare two signatures to notice added, removed, resized or rewritten
            // files.
            try
            {
                // A missing folder and any IO error both give an empty signature.
                if (!Directory.Exists(Folder))
                    return "";
                // Each file adds name:length:write-ticks, e.g. "hut.vfhs:512:<ticks>", joined with
                // "|" in sorted file order.
                return string.Join("|", SchematicFiles()
                    .Select(file => new FileInfo(file))
                    .Select(info => info.Name + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// createRoot supplies the bare root object for the shared prefab; repeated calls keep the
        /// first prefab but reload the folder each time.
        /// </summary>
        internal static void Register(Func<string, GameObject> createRoot)
        {
            if (s_prefab == null)
            {
                s_prefab = createRoot(HousePrefab);
                // The component lets each placed house build its look from its own ZDO data.
                s_prefab.AddComponent<TemplateHouse>();
                PrefabManager.Instance.AddPrefab(s_prefab);
            }
            // Runs after the prefab exists, so AddTemplate can attach modules to every loaded
            // template.
            Reload();
        }

        /// <summary>Перечитывает папку и заново регистрирует модули домов.</summary>
        internal static void Reload()
        {
            // Cleared first, so a failed folder read leaves no templates rather than stale ones.
            s_templates.Clear();
            string[] files;
            try
            {
                // The folder must exist before migration copies into it and before the files are
                // listed.
                Directory.CreateDirectory(Folder);
                MigrateOldFiles();
                // Files are sorted by path and cut at MaxFiles, so later files past the cap are
                // never loaded.
                files = SchematicFiles();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Шаблоны домов: не прочитались — " + ex.Message);
                return;
            }
            foreach (var file in files)
            {
                try
                {
                    // чужие форматы схематиков переводятся в VFH1
                    string text = ForeignSchematics.IsForeign(file)
                        ? ForeignSchematics.Convert(file)
                        : File.ReadAllText(file, System.Text.Encoding.UTF8);
                    // A failed conversion (null) is reported the same way as text that does not
                    // parse.
                    Template template = text != null ? Parse(text) : null;
                    if (template != null)
                    {
                        // A repeated name gets its file name appended, e.g. a second "Hut" from
                        // b.vfhs becomes "Hut (b)", so AddTemplate does not replace the first one.
                        if (s_templates.Any(t => t.Name == template.Name))
                            template.Name += " (" + Path.GetFileNameWithoutExtension(file) + ")";
                        AddTemplate(template);
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Шаблон дома " + Path.GetFileName(file) + ": не разобрался — пропущен");
                    }
                }
                catch (Exception ex)
                {
                    // Errors are caught per file, so one broken schematic does not stop the rest
                    // from loading.
                    Plugin.Log.LogWarning("Шаблон дома " + Path.GetFileName(file) + ": не прочитался — " + ex.Message);
                }
            }
            Plugin.Log.LogInfo("Шаблоны домов игроков: " + s_templates.Count + " (папка " + Folder + ")");
        }

        /// <summary>Подгоняет дом вровень с землёй: самое низкое основание любой части становится нулём.</summary>
        internal static void Normalize(Template template)
        {
            if (template == null)
                return;
            // Starts at MaxValue so the first part always lowers it; if no parts exist it stays
            // there.
            float bottom = float.MaxValue;
            foreach (var part in template.Static.Concat(template.Live))
                bottom = Mathf.Min(bottom, PartBottom(part));
            // Empty templates and offsets under 5 cm are left as they are.
            if (bottom == float.MaxValue || Mathf.Abs(bottom) < 0.05f)
                return;
            // Every part moves by the same amount, e.g. a lowest bottom of -1.2 raises all parts
            // by 1.2 m.
            foreach (var part in template.Static.Concat(template.Live))
                part.Position.y -= bottom;
            // Positions changed, so the visual text is rebuilt to match them.
            template.VisualData = Serialize(template, visualOnly: true);
            // Only shifts larger than half a metre are logged.
            if (Mathf.Abs(bottom) > 0.5f && s_normalizedLogged.Add(template.Name))
                Plugin.Log.LogInfo("Схематик «" + template.Name + "»: низ дома был на " + bottom.ToString("0.##") + " м от земли — выровнен на землю");
        }

        /// <summary>
        /// Position is relative to the house pivot; Euler holds degrees for Quaternion.Euler.
        /// </summary>
        internal sealed class Part
        {
            public string Prefab;
            public Vector3 Position;
            public Vector3 Euler;
        }

        /// <summary>
        /// Returns the lowest local y of the part's rotated piece bounds, or its pivot height if
        /// the prefab is unknown.
        /// </summary>
        internal static float PartBottom(Part part)
        {
            GameObject prefab = NpcModules.Prefab(part.Prefab);
            float bottom = part.Position.y;
            if (prefab != null)
            {
                Bounds bounds = NpcModules.PieceBounds(prefab);
                Quaternion rotation = Quaternion.Euler(part.Euler);
                // Bits 1, 2 and 4 of i choose min or max on x, y and z, which covers all eight box
                // corners.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                    // Only the rotated corner's height counts, e.g. unrotated bounds with min.y
                    // -0.5 at position y 2 give 1.5.
                    bottom = Mathf.Min(bottom, part.Position.y + (rotation * corner).y);
                }
            }
            return bottom;
        }

        /// <summary>Уровни полов дома: высота основания и самая частая строительная деталь на каждом уровне.</summary>
        internal static List<(float Elevation, string Ground)> FloorLevels(Template template)
        {
            // A null template has no floors.
            if (template == null)
                return new List<(float Elevation, string Ground)>();
            // Only build pieces count, so furniture does not add floor levels.
            return template.Static.Concat(template.Live)
                .Where(part => IsBuildPiece(part.Prefab))
                .GroupBy(part => Mathf.Round(PartBottom(part) * 4f) / 4f)
                .OrderBy(level => level.Key)
                .Select(level => (Mathf.Max(0f, level.Key), level.GroupBy(part => part.Prefab)
                    .OrderByDescending(same => same.Count())
                    .First().Key))
                .ToList();
        }

        internal sealed class Template
        {
            public string Name;
            public For Factions;
            public Vector2 HalfSize;
            public int Beds;
            public string VisualData;          // визуал дома для предмета («данные»)
            public NpcModules.Module Module;   // тот же дом как модуль поселения (null, если детали не найдены)
            /// <summary>
            /// Static parts are drawn in the visual; Live parts become module slots and are left
            /// out of the visual text.
            /// </summary>
            public readonly List<Part> Static = new List<Part>();
            public readonly List<Part> Live = new List<Part>();

            /// <summary>Какие из деталей этого дома в игре не нашлись (пустой список — все на месте).</summary>
            public List<string> MissingPieces() =>
                Static.Concat(Live)
                    .Where(part => NpcModules.Prefab(part.Prefab) == null)
                    .GroupBy(part => part.Prefab)
                    .Select(group => group.Key + " ×" + group.Count())
                    .ToList();
        }

        /// <summary>
        /// A value of 0 marks a visual-only schematic that no faction receives; Both and All are
        /// the same bits.
        /// </summary>
        [Flags]
        internal enum For { Freeholders = 1, Outlaws = 2, Both = 3, All = Freeholders | Outlaws }

        internal static IReadOnlyList<Template> All => s_templates;

        /// <summary>
        /// Outlaws match the Outlaws bit; every other faction counts as Freeholders.
        /// </summary>
        internal static List<NpcModules.Module> ModulesFor(VikingFaction faction)
        {
            For side = faction == VikingFaction.Outlaws ? For.Outlaws : For.Freeholders;
            // Templates with no beds or no module (visual-only, or loaded before the prefab
            // existed) are never offered.
            return s_templates.Where(t => (t.Factions & side) != 0 && t.Beds > 0 && t.Module != null)
                .Select(t => t.Module).ToList();
        }

        private static void AddTemplate(Template template)
        {
            // Normalized first, so module slots and the visual text both use ground-aligned
            // positions.
            Normalize(template);
            // A same-named template, for example a resubmitted one, replaces the old entry.
            s_templates.RemoveAll(t => t.Name == template.Name);
            s_templates.Add(template);
            if (s_prefab == null)
                return;
            // The module carries the shared prefab plus this template's visual text, which is how
            // the placed house learns its look.
            var module = new NpcModules.Module
            {
                Name = HousePrefab,
                Prefab = s_prefab,
                HalfSize = template.HalfSize,
                Beds = template.Beds,
                TemplateData = template.VisualData
            };
            // Each Live part becomes a slot with the same prefab, position and rotation.
            foreach (Part part in template.Live)
                module.Slots.Add(new NpcModules.Slot
                {
                    Prefab = part.Prefab,
                    Position = part.Position,
                    Rotation = Quaternion.Euler(part.Euler)
                });
            template.Module = module;
        }

        /// <summary>
        /// Up to three decimals with an invariant '.', e.g. 1.23456 gives "1.235" and 2 gives "2",
        /// so TryFloat reads it back on any locale.
        /// </summary>
        private static string F(float value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// NaN and infinities are rejected, so the clamps and bounds checks in Parse only see
        /// finite numbers.
        /// </summary>
        private static bool TryFloat(string value, out float result) =>
            float.TryParse(value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out result) &&
            !float.IsNaN(result) && !float.IsInfinity(result);

        internal static bool IsBuildPiece(string prefabName)
        {
            // Names holding '|', the field separator of the text format, are never treated as
            // build pieces.
            if (string.IsNullOrEmpty(prefabName) || prefabName.IndexOf('|') >= 0)
                return false;
            GameObject prefab = NpcModules.Prefab(prefabName);
            // A build piece must be a known prefab with a Piece component that ArchitectStone.Skip
            // does not exclude.
            return prefab != null && prefab.GetComponent<Piece>() != null && !ArchitectStone.Skip(prefab);
        }

        /// <summary>
        /// With visualOnly the L lines are left out, giving the header plus static parts that
        /// Visual and TemplateHouse use.
        /// </summary>
        internal static string Serialize(Template template, bool visualOnly)
        {
            var sb = new System.Text.StringBuilder();
            void Write(char kind, Part part)
            {
                sb.Append(kind).Append('|').Append(part.Prefab).Append('|')
                    .Append(F(part.Position.x)).Append('|').Append(F(part.Position.y)).Append('|').Append(F(part.Position.z)).Append('|')
                    .Append(F(part.Euler.x)).Append('|').Append(F(part.Euler.y)).Append('|').Append(F(part.Euler.z)).Append('\n');
            }
            // '|' in the name becomes '/', so the header always splits into exactly six fields.
            sb.Append("VFH1|").Append(template.Name.Replace("|", "/")).Append('|').Append((int)template.Factions).Append('|')
              .Append(F(template.HalfSize.x)).Append('|').Append(F(template.HalfSize.y)).Append('|').Append(template.Beds).Append('\n');
            foreach (Part part in template.Static) Write('S', part);
            if (!visualOnly)
                foreach (Part part in template.Live) Write('L', part);
            return sb.ToString();
        }

        internal static Template Parse(string text)
        {
            // Text must start exactly with "VFH1|"; anything else gives null.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("VFH1|"))
                return null;
            // Line endings of '\r\n' also work, because each line is trimmed before splitting.
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Header fields: marker, name, faction, half-size x, half-size z, beds.
            string[] head = lines[0].Trim().Split('|');
            if (head.Length < 6 || !int.TryParse(head[2], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int faction) ||
                !TryFloat(head[3], out float hx) || !TryFloat(head[4], out float hz) ||
                !int.TryParse(head[5], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int beds))
                return null;
            string name = head[1].Trim();
            if (name.Length == 0)
                return null;
            // Long names are cut to 60 characters.
            if (name.Length > 60)
                name = name.Substring(0, 60);
            // Faction 0 marks a visual-only schematic with larger limits and no faction.
            bool visualOnly = faction == 0;
            // Half-size cap is 50 m for visual-only and 15 m otherwise, with a 1.5 m floor, e.g.
            // hx 40 stays 40 on faction 0 but becomes 15 on faction 1.
            float maxControlled = (visualOnly ? SchematicMaxSize : SubmitCooldown) * 0.5f;
            float minControlled = 1.5f;
            // Heights from -maxHeight to twice maxHeight are kept, e.g. -20 to 40 for faction
            // templates.
            float maxHeight = visualOnly ? SchematicMaxSize : 20f;
            // Faction values outside 1-3 are clamped, e.g. 7 becomes 3 and -2 becomes 1; beds are
            // held to 0-40.
            var template = new Template
            {
                Name = name,
                Factions = (For)(visualOnly ? 0 : Mathf.Clamp(faction, 1, 3)),
                HalfSize = new Vector2(Mathf.Clamp(hx, minControlled, maxControlled),
                    Mathf.Clamp(hz, minControlled, maxControlled)),
                Beds = Mathf.Clamp(beds, 0, MaxLive)
            };
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = lines[i].Trim().Split('|');
                // Short, unknown or nameless part lines are skipped without failing the template.
                if (f.Length < 8 || (f[0] != "S" && f[0] != "L") || f[1].Length == 0)
                    continue;
                if (!TryFloat(f[2], out float x) || !TryFloat(f[3], out float y) || !TryFloat(f[4], out float z) ||
                    !TryFloat(f[5], out float ex) || !TryFloat(f[6], out float ey) || !TryFloat(f[7], out float ez))
                    continue;
                // The footprint uses the clamped half-size, e.g. half-size 5 keeps parts with |x|
                // up to 8.
                if (Mathf.Abs(x) > template.HalfSize.x + PartMargin || Mathf.Abs(z) > template.HalfSize.y + PartMargin ||
                    y < -maxHeight || y > maxHeight * 2f)
                    continue; // далеко за границами своего дома — часть пропускается
                var part = new Part { Prefab = f[1], Position = new Vector3(x, y, z), Euler = new Vector3(ex, ey, ez) };
                (f[0] == "S" ? template.Static : template.Live).Add(part);
            }
            // Too many parts rejects the whole template; parts are not truncated.
            if (visualOnly
                ? template.Static.Count + template.Live.Count > SchematicMaxParts
                : template.Static.Count > MaxStatic || template.Live.Count > MaxLive)
                return null;
            template.VisualData = Serialize(template, visualOnly: true);
            return template;
        }

        /// <summary>Сохраняет присланный шаблон в папку и регистрирует его.</summary>
        internal static bool Store(string text, out string name)
        {
            name = null;
            // Only text that parses is written, and the file keeps the text exactly as received.
            Template parsed = Parse(text);
            if (parsed == null)
                return false;
            name = parsed.Name;
            try
            {
                Directory.CreateDirectory(Folder);
                // A full folder only blocks new names; overwriting an existing house file still
                // works.
                if (SchematicFiles().Length >= MaxFiles && !File.Exists(FileFor(parsed.Name)))
                    return false;
                // UTF-8 without a byte-order mark, so the file still starts with "VFH1|" on the
                // next Reload.
                File.WriteAllText(FileFor(parsed.Name), text, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Шаблон дома не записан: " + ex.Message);
                return false;
            }
            // Registered right away, so the new house needs no folder reload.
            AddTemplate(parsed);
            Plugin.Log.LogInfo("Шаблон дома «" + parsed.Name + "»: частей " + parsed.Static.Count + ", построек " + parsed.Live.Count +
                               ", кроватей " + parsed.Beds + ", " +
                               "размер " + (parsed.HalfSize.x * 2f).ToString("0.#") + "×" + (parsed.HalfSize.y * 2f).ToString("0.#") + " м");
            return true;
        }

        /// <summary>Имя файла из имени дома: запрещённые символы убираем, регистр сохраняем.</summary>
        private static string FileFor(string name)
        {
            // Invalid file-name characters become '_', e.g. "My:House" gives "My_House.vfhs";
            // different names can map to the same file.
            string safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            // A name that leaves nothing after trimming falls back to "house".
            if (safe.Length == 0)
                safe = "house";
            if (safe.Length > 60)
                safe = safe.Substring(0, 60);
            return Path.Combine(Folder, safe + Extension);
        }

        internal static void RegisterRpcs()
        {
            // ZRoutedRpc.instance must already exist when this runs.
            ZRoutedRpc.instance.Register<string>("VNPC_HouseTemplate", RPC_HouseTemplate);
        }

        /// <summary>Прислать шаблон дома на сервер: на сервере сохраняется сразу, на клиенте — уходит туда.</summary>
        internal static void Submit(string text, out string name)
        {
            // Stored locally first, so the sender has the template at once; on the server or
            // offline this is the only step.
            Store(text, out name);
            // Only a connected client forwards the text, and the server stores it again.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC("VNPC_HouseTemplate", text);
        }

        private static void RPC_HouseTemplate(long sender, string text)
        {
            // Only the server accepts submissions, and texts over 64000 characters are dropped.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || text == null || text.Length > 64000)
                return;
            // The host's own calls skip the cooldown.
            if (sender != ZDOMan.GetSessionID())
            {
                // A second submission within 30 s of the last accepted one is dropped.
                if (s_lastFrom.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < SubmitCooldown)
                {
                    Plugin.Log.LogWarning("Шаблон дома от " + sender + ": слишком часто — отброшен");
                    return;
                }
                // The time is recorded before Store runs, so a submission that then fails to store
                // still starts the cooldown.
                s_lastFrom[sender] = Time.realtimeSinceStartup;
            }
            if (Store(text, out string name))
                Plugin.Log.LogInfo("Шаблон дома «" + name + "» получен от игрока (" + sender + ")");
        }

        /// <summary>Неактивная заготовка дома из статичных частей шаблона (кэшируется по данным).</summary>
        internal static GameObject Visual(string data)
        {
            // Identical template text gives the same key, so each distinct house look is built
            // once.
            int key = data.GetStableHashCode();
            // The null check also catches a cached root that Unity has destroyed.
            if (s_visuals.TryGetValue(key, out GameObject cached) && cached != null)
                return cached;
            Template template = Parse(data);
            // Prefabs are looked up through ZNetScene, so nothing can be built before it exists.
            if (template == null || ZNetScene.instance == null)
                return null;
            if (s_holder == null)
            {
                // Kept inactive and across scene loads, so cached pieces stay inactive until
                // copied out.
                s_holder = new GameObject("VNPC_TemplateVisuals");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            var root = new GameObject("VNPC_TplVisual_" + key);
            root.transform.SetParent(s_holder.transform, false);
            // Counts only prefabs the game does not have; non-pieces and skipped pieces are not
            // counted.
            int missing = 0;
            foreach (Part part in template.Static)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(part.Prefab);
                if (prefab == null)
                {
                    missing++;
                    continue;
                }
                if (prefab.GetComponent<Piece>() == null || ArchitectStone.Skip(prefab))
                    continue;
                GameObject piece = UnityEngine.Object.Instantiate(prefab, root.transform);
                // Keeps the prefab's own name instead of the "(Clone)" suffix.
                piece.name = prefab.name;
                // Placed relative to the root, so the copy lines up with the house pivot.
                piece.transform.localPosition = part.Position;
                piece.transform.localRotation = Quaternion.Euler(part.Euler);
                NpcModules.StripPart(piece);
            }
            if (missing > 0)
                Plugin.Log.LogWarning("Дом из шаблона «" + template.Name + "»: нет " + missing + " частей (мод с ними не установлен?)");
            // Cached even when parts are missing, so the warning appears once per distinct text.
            s_visuals[key] = root;
            return root;
        }
    }

    /// <summary>Дом из схематика: ждёт, пока в ZDO появятся данные шаблона, и один раз
    /// ставит под собой копию его визуала.</summary>
    internal sealed class TemplateHouse : MonoBehaviour
    {
        /// <summary>
        /// Without a ZNetView or with an invalid one, Update keeps waiting.
        /// </summary>
        private ZNetView m_view;
        /// <summary>
        /// Set after the visual is built; the component then stops updating.
        /// </summary>
        private bool m_built;
        /// <summary>
        /// Time of the next poll; polls are half a second apart.
        /// </summary>
        private float m_checkAt;

        private void Awake()
        {
            m_view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Polls until the ZDO carries template text and a visual can be built, then builds it
        /// once.
        /// </summary>
        private void Update()
        {
            if (m_built || Time.time < m_checkAt)
                return;
            m_checkAt = Time.time + 0.5f;
            if (m_view == null || !m_view.IsValid())
                return;
            // An empty default means no data yet, and the house waits for the next poll.
            string data = m_view.GetZDO().GetString(HouseTemplates.DataKey, "");
            if (string.IsNullOrEmpty(data))
                return;
            // A null visual (unparsable text or no ZNetScene) is retried on the next poll.
            GameObject visual = HouseTemplates.Visual(data);
            if (visual == null)
                return;
            // Copies the cached inactive root under this house, leaving the cached original under
            // the holder.
            GameObject shown = Instantiate(visual, transform, false);
            // Zero local position and rotation put template coordinates relative to the house
            // pivot.
            shown.transform.localPosition = Vector3.zero;
            shown.transform.localRotation = Quaternion.identity;
            // Under this active house the copy and its pieces become active in the world.
            shown.SetActive(true);
            m_built = true;
            // Turned off so Update no longer runs once the house has its look.
            enabled = false;
        }
    }
}
