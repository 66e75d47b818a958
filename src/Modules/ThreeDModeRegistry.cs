/*
 * Holds a fixed catalogue of 3D generation modes. Each mode has its input limits, cost rule,
 * example model, history name and cache folder name. ValidateInput checks a workspace input
 * snapshot against a mode's limits and returns the first problem it finds. CalculateCost copies
 * the snapshot into a ThreeDInputState and passes it to that mode's cost function. The registry
 * looks up modes by mode id, API name, component type name or history model type. A separate store
 * keeps the last run state for each mode id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Modules.Components;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// Keys are compared ordinally, so mode ids are case-sensitive here. Each Set replaces any
    /// earlier state for the same id.
    /// </summary>
    internal sealed class ThreeDRunStateStore
    {
        private readonly Dictionary<string, ThreeDRunState> states = new Dictionary<string, ThreeDRunState>(StringComparer.Ordinal);

        public void Set(string modeId, ThreeDRunState state)
        {
            if (!string.IsNullOrEmpty(modeId))
            {
                states[modeId] = state;
            }
        }

        /// <summary>
        /// A null or empty id gives false with Unavailable. An unknown id also gives false, but the
        /// out value is then the default of ThreeDRunState, not Unavailable.
        /// </summary>
        public bool TryGet(string modeId, out ThreeDRunState state)
        {
            if (string.IsNullOrEmpty(modeId))
            {
                state = ThreeDRunState.Unavailable;
                return false;
            }

            return states.TryGetValue(modeId, out state);
        }
    }

    /// <summary>
    /// The only input a cost function sees, so pricing does not depend on the workspace snapshot
    /// type.
    /// </summary>
    internal sealed class ThreeDInputState
    {
        private readonly List<string> imagePaths = new List<string>();

        public string PrimaryImagePath { get; set; }
        public IList<string> ImagePaths => imagePaths;
        public int ValidBoxCount { get; set; }
        /// <summary>
        /// When the list has entries, only the list counts and PrimaryImagePath is ignored. For
        /// example, paths "a", " " and "b" give 2. With an empty list the count is 1 if
        /// PrimaryImagePath has text, otherwise 0.
        /// </summary>
        public int ValidImageCount
        {
            get
            {
                if (imagePaths.Count > 0)
                {
                    return imagePaths.Count(path => !string.IsNullOrWhiteSpace(path));
                }

                return string.IsNullOrWhiteSpace(PrimaryImagePath) ? 0 : 1;
            }
        }
    }

    /// <summary>
    /// Every property has a private setter, so a descriptor cannot change after it is built.
    /// </summary>
    internal sealed class ThreeDModeDescriptor
    {
        public ThreeDModeDescriptor(
            string modeId,
            string displayNameKey,
            string apiName,
            Func<Type> componentType,
            ThreeDInputKind inputKind,
            int minImages,
            int maxImages,
            bool requiresBoxes,
            int maxBoxes,
            bool supportsPrompt,
            Func<ThreeDInputState, int> costProvider,
            string exampleAsset,
            bool selectable,
            string historyModelType,
            string cacheDirectoryName,
            bool restartRecoveryVerified)
        {
            ModeId = modeId;
            DisplayNameKey = displayNameKey;
            ApiName = apiName;
            this.componentType = componentType;
            InputKind = inputKind;
            MinImages = minImages;
            MaxImages = maxImages;
            RequiresBoxes = requiresBoxes;
            MaxBoxes = maxBoxes;
            SupportsPrompt = supportsPrompt;
            CostProvider = costProvider;
            ExampleAsset = exampleAsset;
            Selectable = selectable;
            HistoryModelType = historyModelType;
            CacheDirectoryName = cacheDirectoryName;
            RestartRecoveryVerified = restartRecoveryVerified;
        }

        public string ModeId { get; private set; }
        public string DisplayNameKey { get; private set; }
        public string ApiName { get; private set; }
        /// <summary>
        /// The component's type is looked up only when read, so the modes' rules and prices can be
        /// used where the UI types cannot be loaded.
        /// </summary>
        public Type ComponentType => componentType();
        private readonly Func<Type> componentType;
        public ThreeDInputKind InputKind { get; private set; }
        public int MinImages { get; private set; }
        public int MaxImages { get; private set; }
        public bool RequiresBoxes { get; private set; }
        public int MaxBoxes { get; private set; }
        public bool SupportsPrompt { get; private set; }
        public Func<ThreeDInputState, int> CostProvider { get; private set; }
        public string ExampleAsset { get; private set; }
        public bool Selectable { get; private set; }
        public string HistoryModelType { get; private set; }
        public string CacheDirectoryName { get; private set; }
        public bool RestartRecoveryVerified { get; private set; }

        /// <summary>
        /// Checks run in a fixed order and the first failure's code is returned, so a snapshot with
        /// several problems reports only one.
        /// </summary>
        public ThreeDWorkspace.ThreeDValidationResult ValidateInput(ThreeDWorkspace.ThreeDInputSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return ThreeDWorkspace.ThreeDValidationResult.Invalid("input_required");
            }

            // A mismatch here means some listed path is not counted as valid. That case is
            // reported as image_required before any count limits are checked.
            if (snapshot.ImagePaths.Count != snapshot.ValidImageCount)
            {
                return ThreeDWorkspace.ThreeDValidationResult.Invalid("image_required");
            }

            if (snapshot.ValidImageCount < MinImages)
            {
                return ThreeDWorkspace.ThreeDValidationResult.Invalid("not_enough_images");
            }

            if (snapshot.ValidImageCount > MaxImages)
            {
                return ThreeDWorkspace.ThreeDValidationResult.Invalid("too_many_images");
            }

            // Box rules apply only to modes that require boxes; other modes ignore box data
            // completely.
            if (RequiresBoxes)
            {
                if (snapshot.ValidBoxCount == 0)
                {
                    return ThreeDWorkspace.ThreeDValidationResult.Invalid("box_required");
                }

                if (snapshot.ValidBoxCount > MaxBoxes)
                {
                    return ThreeDWorkspace.ThreeDValidationResult.Invalid("too_many_boxes");
                }

                // Boxes are only meaningful against a known source image size, so a missing or
                // non-positive width or height is rejected.
                if (!snapshot.SourceWidth.HasValue || !snapshot.SourceHeight.HasValue || snapshot.SourceWidth.Value <= 0 || snapshot.SourceHeight.Value <= 0)
                {
                    return ThreeDWorkspace.ThreeDValidationResult.Invalid("source_size_required");
                }

                // Boxes use fractions of the image from 0 to 1 and must lie fully inside it. For
                // example, X 0.6 with Width 0.5 reaches 1.1 and fails. This scans every entry in
                // Boxes, apart from the ValidBoxCount limit.
                if (snapshot.Boxes.Any(box => box == null || box.Width <= 0 || box.Height <= 0 || box.X < 0 || box.Y < 0 || box.X + box.Width > 1 || box.Y + box.Height > 1))
                {
                    return ThreeDWorkspace.ThreeDValidationResult.Invalid("invalid_box");
                }
            }

            return ThreeDWorkspace.ThreeDValidationResult.Valid();
        }

        /// <summary>
        /// A null snapshot still produces a state with no paths and zero boxes, so the cost
        /// function is always called and never gets null.
        /// </summary>
        public int CalculateCost(ThreeDWorkspace.ThreeDInputSnapshot snapshot)
        {
            var state = new ThreeDInputState
            {
                PrimaryImagePath = snapshot == null ? null : snapshot.PrimaryImagePath,
                ValidBoxCount = snapshot == null ? 0 : snapshot.ValidBoxCount
            };

            if (snapshot != null)
            {
                foreach (var path in snapshot.ImagePaths)
                {
                    state.ImagePaths.Add(path);
                }
            }

            return CostProvider(state);
        }
    }

    /// <summary>
    /// The order of the list matters: DefaultMode is the first entry, trellis_single.
    /// </summary>
    internal static class ThreeDModeRegistry
    {
        private const string TrellisExampleAsset = "web/Trellis_example.glb";
        private const string SamBodyExampleAsset = "web/body.glb";
        private const string MultiObjectsExampleAsset = "web/multi-objects.glb";

        /// <summary>
        /// Most prices come from APICost strings, with 10 used when a string does not parse;
        /// hunyuan_turbo is a fixed 40. multi_objects charges per box, so 3 boxes at a parsed price
        /// of 15 cost 45, and 0 boxes cost 0.
        /// </summary>
        private static readonly ReadOnlyCollection<ThreeDModeDescriptor> modes = new ReadOnlyCollection<ThreeDModeDescriptor>(new List<ThreeDModeDescriptor>
        {
            new ThreeDModeDescriptor("trellis_single", "ThreeD_Mode_TrellisSingle", "FalTrellisAPI", () => typeof(TDM_FalTrellis), ThreeDInputKind.SingleImage, 1, 1, false, 0, false, state => ParseCost(APICost.FalTrellisAPI, 10), TrellisExampleAsset, true, "FalTrellis", "faltrellis", false),
            new ThreeDModeDescriptor("hunyuan_turbo", "ThreeD_Mode_HunyuanTurbo", "FalHunyuanTurboAPI", () => typeof(TDM_HunyuanTurbo), ThreeDInputKind.SingleImage, 1, 1, false, 0, false, state => 40, TrellisExampleAsset, true, "HunyuanTurbo", "hunyuanturbo", false),
            new ThreeDModeDescriptor("trellis_multi", "ThreeD_Mode_TrellisMulti", "FalTrellisMultiAPI", () => typeof(TDM_FalTrellisMulti), ThreeDInputKind.MultiImage, 2, 4, false, 0, false, state => ParseCost(APICost.FalTrellisMultiAPI, 10), TrellisExampleAsset, true, "FalTrellisMulti", "faltrellis_multi", false),
            new ThreeDModeDescriptor("sam_body", "ThreeD_Mode_SamBody", "FalSamBodyAPI", () => typeof(TDM_FalSamBody), ThreeDInputKind.HumanImage, 1, 1, false, 0, false, state => ParseCost(APICost.FalSamBodyAPI, 10), SamBodyExampleAsset, true, "SamBody", "sambody", false),
            new ThreeDModeDescriptor("multi_objects", "ThreeD_Mode_MultiObjects", "MultiObjectsAPI", () => typeof(TDM_MultiObjects), ThreeDInputKind.ImageWithBoxes, 1, 1, true, 6, false, state => Math.Max(0, state == null ? 0 : state.ValidBoxCount) * ParseCost(APICost.MultiObjectsAPI, 10), MultiObjectsExampleAsset, true, "MultiObjects", "multiobjects", false)
        });

        public static IList<ThreeDModeDescriptor> Modes => modes;

        /// <summary>
        /// Filtered again on every enumeration, not cached.
        /// </summary>
        public static IEnumerable<ThreeDModeDescriptor> SelectableModes => modes.Where(mode => mode.Selectable);

        public static ThreeDModeDescriptor DefaultMode => modes[0];

        /// <summary>
        /// Find returns null when no mode matches. Callers must handle that, because null or
        /// unknown keys are not rejected.
        /// </summary>
        public static ThreeDModeDescriptor FindByModeId(string modeId)
        {
            return Find(mode => string.Equals(mode.ModeId, modeId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Unlike the other lookups, API names match without regard to case.
        /// </summary>
        public static ThreeDModeDescriptor FindByApiName(string apiName)
        {
            return Find(mode => string.Equals(mode.ApiName, apiName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reading ComponentType runs each mode's type function until one matches, so this lookup
        /// needs the UI types to be loadable. It compares the short type name, not the full name.
        /// </summary>
        public static ThreeDModeDescriptor FindByComponentName(string componentName)
        {
            return Find(mode => string.Equals(mode.ComponentType.Name, componentName, StringComparison.Ordinal));
        }

        public static ThreeDModeDescriptor FindByHistoryModelType(string historyModelType)
        {
            return Find(mode => string.Equals(mode.HistoryModelType, historyModelType, StringComparison.Ordinal));
        }

        private static ThreeDModeDescriptor Find(Func<ThreeDModeDescriptor, bool> predicate)
        {
            return modes.FirstOrDefault(predicate);
        }

        /// <summary>
        /// Parses as a plain integer in the invariant culture, so " 25 " gives 25 while "12.5",
        /// null or text that is not a number gives the fallback.
        /// </summary>
        private static int ParseCost(string value, int fallback)
        {
            int cost;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out cost) ? cost : fallback;
        }
    }
}
