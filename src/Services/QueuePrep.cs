/*
 * Readies a list of transfer items before they run, and maps upload paths to their remote names.
 * Prepare gives each item a cloned site and pins presets. For items not yet final whose effective
 * options enable rename rules, it rewrites the target leaf, then marks every item final.
 * UploadTargetMapper applies the naming case to each path segment and the rename rules to the
 * leaf. It settles once at construction whether rules apply, or decides per leaf and size through
 * a cache. TryMapSizeIndependent probes sizes around preset size thresholds to learn whether the
 * result depends on file size.
 */
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using System.Collections.Concurrent;
using System.IO;

namespace ObnoTra.Services;

public static class QueuePrep
{
    /// <summary>
    /// True when a unique name was assigned or the remote leaf differs from the local file name
    /// under ordinal, case-sensitive comparison; local "a.txt" against remote "/in/A.txt" counts as
    /// transformed.
    /// </summary>
    public static bool IsTransformed(TransferItem i)
        => i.UniqueAssigned || !string.Equals(RemotePath.Name(i.RemotePath), Path.GetFileName(i.LocalPath), StringComparison.Ordinal);

    /// <summary>
    /// Builds a new mapper on each call, parsing the rules and cloning the presets every time; code
    /// that maps many paths can hold one mapper from UploadTargetMapper.For instead.
    /// </summary>
    public static string TargetRelPath(Site site, string rel, Settings? settings = null,
        long size = -1, string nameCase = "AsIs")
        => UploadTargetMapper.For(site, settings, nameCase).Map(rel, size);

    public static void Prepare(System.Collections.Generic.IList<TransferItem> list, Settings s,
        System.Action<LogLevel, string>? log)
    {
        if (list.Count == 0) return;
        foreach (var i in list) i.Site = i.Site.Clone();
        TransferPresetPin.PinAll(list, s);
        // Memo of the rename-rule decision keyed by site id and pinned preset, so items sharing
        // both evaluate the effective options once.
        var ruleOn = new System.Collections.Generic.Dictionary<(System.Guid, object?), bool>();
        if (list.Any(i => !i.TargetFinal && RuleApplies(i.Site)))
        {
            var rules = RenameRules.Parse(s.RenameRulesText);
            if (rules.Count > 0)
                foreach (var i in list)
                {
                    // Items already final, as after an earlier Prepare call, are never renamed
                    // twice.
                    if (i.TargetFinal || !RuleApplies(i.Site)) continue;
                    if (i.Direction == TransferDirection.Upload)
                    {
                        // Uploads rename only the remote leaf and keep its parent: a rule turning
                        // "x.txt" into "y.txt" changes "/in/x.txt" to "/in/y.txt". An unchanged
                        // name is neither written nor logged.
                        var rel0 = RemotePath.Name(i.RemotePath);
                        var n = RenameRules.Apply(rules, rel0);
                        if (n != rel0)
                        {
                            i.RemotePath = RemotePath.Combine(RemotePath.Parent(i.RemotePath), n);
                            log?.Invoke(LogLevel.Info, string.Format(L10n.T("Kural: {0} → {1}"), rel0, n));
                        }
                    }
                    else
                    {
                        // Downloads rename the local file name instead; a null directory name, as
                        // for a bare file name, is combined as an empty string.
                        var rel0 = Path.GetFileName(i.LocalPath);
                        var n = RenameRules.Apply(rules, rel0);
                        if (n != rel0)
                        {
                            i.LocalPath = Path.Combine(Path.GetDirectoryName(i.LocalPath) ?? "", n);
                            log?.Invoke(LogLevel.Info, string.Format(L10n.T("Kural: {0} → {1}"), rel0, n));
                        }
                    }
                }
        }
        // Every item is marked final, including skipped ones and lists where no rules parsed, so a
        // later Prepare leaves their names alone.
        foreach (var i in list) i.TargetFinal = true;

        bool RuleApplies(Site site)
        {
            (System.Guid, object?) key = (site.Id, site.Options?.PinnedPreset?.Preset);
            return ruleOn.TryGetValue(key, out var v)
                ? v : ruleOn[key] = SiteOptions.Effective(site, s).ApplyRenameRules;
        }
    }

    public sealed class UploadTargetMapper
    {
        private readonly Site? _site;
        private readonly string _nameCase;
        private readonly bool _defaultApplyRules;
        private readonly IReadOnlyList<RenameRules.Rule> _rules;
        private readonly IReadOnlyList<TransferPreset> _presets;
        private readonly TransferPresets.MaskCache _masks;
        private readonly DateTime _now;
        private readonly bool? _fixedApplyRules;
        private readonly long[] _sizeProbePoints;
        private readonly ConcurrentDictionary<(string Leaf, long Size), bool> _ruleDecisionCache = new();

        private UploadTargetMapper(Site? site, Settings s, string nameCase)
        {
            _site = site?.Clone();
            _nameCase = nameCase;
            _defaultApplyRules = SiteOptions.Effective(null, s).ApplyRenameRules;
            var probeSet = new SortedSet<long> { -1, 0, 1, long.MaxValue };
            if (string.IsNullOrWhiteSpace(s.RenameRulesText))
                _rules = Array.Empty<RenameRules.Rule>();
            else
                _rules = RenameRules.Parse(s.RenameRulesText);
            _presets = TransferPresets.All(s).Select(p => p.Clone()).ToList();
            _masks = new TransferPresets.MaskCache();
            _now = DateTime.Now;
            foreach (var p in _presets)
            {
                if (!string.IsNullOrWhiteSpace(p.SiteMask)) _masks.Get(p.SiteMask);
                if (!string.IsNullOrWhiteSpace(p.FileMask))
                {
                    var tokens = _masks.Get(p.FileMask);
                    if (tokens is not null)
                        foreach (var tok in tokens)
                            foreach (var cond in tok.Conditions)
                                if (cond.IsSize)
                                {
                                    // Each size threshold adds itself and both neighbours, so
                                    // probes fall on either side of the boundary: 1000 adds 999,
                                    // 1000 and 1001. The guards keep Bytes - 1 and Bytes + 1 in
                                    // range.
                                    probeSet.Add(cond.Bytes);
                                    if (cond.Bytes > 0)
                                        probeSet.Add(cond.Bytes - 1);
                                    if (cond.Bytes < long.MaxValue)
                                        probeSet.Add(cond.Bytes + 1);
                                }
                }
            }
            _sizeProbePoints = probeSet.ToArray();
            // No rules means off, and no site uses the global default. A pinned preset or an
            // explicit site option decides next. Otherwise one preset selection without a file
            // name suffices when the site names a preset or no auto-select preset has a file mask.
            // Failing all of these, the field stays null and RulesEnabled decides per file.
            if (_rules.Count == 0) _fixedApplyRules = false;
            else if (_site == null) _fixedApplyRules = _defaultApplyRules;
            else if (_site.Options?.PinnedPreset is not null)
                _fixedApplyRules = SiteOptions.Effective(_site, s).ApplyRenameRules;
            else if (_site.Options?.ApplyRenameRules is { } explicitRule)
                _fixedApplyRules = explicitRule;
            else
            {
                var hasTimeDependentCandidate = _presets.Any(p => p.AutoSelect && !string.IsNullOrWhiteSpace(p.FileMask));
                if (_site.Options?.TransferPreset != null || !hasTimeDependentCandidate)
                {
                    var preset = TransferPresets.Select(_site, _presets, null, 0, null, _now, _masks);
                    _fixedApplyRules = preset?.ApplyRenameRules ?? _defaultApplyRules;
                }
            }
        }

        public static UploadTargetMapper For(Site? site, Settings? settings = null, string nameCase = "AsIs")
            => new(site, settings ?? App.Settings, nameCase);

        private bool RulesEnabled(string rawLeaf, long size)
        {
            if (_fixedApplyRules is { } fixedValue) return fixedValue;
            var leaf = Path.GetFileName(rawLeaf);
            // Every negative size collapses to -1, so unknown sizes share one cache entry.
            var queueSize = size >= 0 ? size : -1;
            return _ruleDecisionCache.GetOrAdd((leaf, queueSize), key =>
            {
                var preset = TransferPresets.Select(_site, _presets, key.Leaf, key.Size, null, _now, _masks);
                // _site is non-null here because a null site always gets a fixed decision in the
                // constructor; the site option outranks the selected preset, then the global
                // default.
                return _site!.Options?.ApplyRenameRules ?? preset?.ApplyRenameRules ?? _defaultApplyRules;
            });
        }

        public string Map(string rel, long size = -1)
        {
            if (string.IsNullOrEmpty(rel)) return rel ?? "";
            var parts = rel.Split('/');
            // The leaf is captured before the naming case runs, so the rule decision sees the
            // queued name while the rules rewrite the cased one.
            var leaf = parts[^1];
            for (var k = 0; k < parts.Length; k++) parts[k] = UploadNaming.Apply(parts[k], _nameCase);
            if (_rules.Count > 0 && RulesEnabled(leaf, size))
                parts[^1] = RenameRules.Apply(_rules, parts[^1]);
            return string.Join('/', parts);
        }

        public bool TryMapSizeIndependent(string rel, out string mappedRel)
        {
            // mappedRel keeps the size-0 mapping even when false is returned; when the decision is
            // fixed, comparing against long.MaxValue is enough.
            mappedRel = Map(rel, 0);
            if (!string.Equals(mappedRel, Map(rel, long.MaxValue), StringComparison.Ordinal)) return false;
            if (_fixedApplyRules.HasValue) return true;
            foreach (var probe in _sizeProbePoints)
                if (!string.Equals(mappedRel, Map(rel, probe), StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
