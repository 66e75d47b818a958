/*
 * Adapts the callback-based MultiObjectsAPI to awaitable submit, query and download calls, and
 * normalizes the backend's query JSON into a model URL plus a list of viewer parts. On submission
 * the source image's pixel size is read from the file, and the user's normalized boxes are
 * converted into pixel box prompts that are sent alongside the image. ParseQueryResponse accepts
 * several key spellings and either a nested assembly object or top-level part arrays. It renumbers
 * surviving parts and pairs each one with its metadata entry. AddInputLayoutToAssemblyMetadata
 * later writes the same box prompts and image size into that metadata JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.ThreeDWorkspace
{
    /// <summary>
    /// Result of a submission. TaskId is the id that later query calls use.
    /// </summary>
    internal sealed class MultiObjectsSubmissionResponse
    {
        /// <summary>Whether the provider rejected the request.</summary>
        public bool IsError { get; set; }

        /// <summary>Provider-supplied diagnostic text.</summary>
        public string Error { get; set; }

        /// <summary>fal request id.</summary>
        public string TaskId { get; set; }
    }

    /// <summary>
    /// Parsed query result. ParseQueryResponse always sets AssemblyParts to a non-null array, which
    /// is empty when no usable parts were found.
    /// </summary>
    internal sealed class MultiObjectsQueryResponse
    {
        /// <summary>Whether the provider rejected the request.</summary>
        public bool IsError { get; set; }

        /// <summary>Provider-supplied diagnostic text.</summary>
        public string Error { get; set; }

        /// <summary>Queue or execution status.</summary>
        public string Status { get; set; }

        /// <summary>Current queue position, when supplied.</summary>
        public int QueuePosition { get; set; }

        /// <summary>Downloadable backend-generated GLB URL.</summary>
        public string ModelUrl { get; set; }

        /// <summary>Individual object parts that can be translated individually in the viewer.</summary>
        public IReadOnlyList<ThreeDViewerPart> AssemblyParts { get; set; }

        /// <summary>Original metadata JSON returned by the backend for individual parts.</summary>
        public string AssemblyMetadataJson { get; set; }
    }

    internal sealed class MultiObjectsDownloadResponse
    {
        /// <summary>Whether the provider rejected the request.</summary>
        public bool IsError { get; set; }

        /// <summary>Provider-supplied diagnostic text.</summary>
        public string Error { get; set; }
    }

    /// <summary>
    /// Task-based Multi-Objects client. Each call completes from the api callback through a
    /// TaskCompletionSource.
    /// </summary>
    internal sealed class MultiObjectsClientAdapter : IMultiObjectsClient
    {
        private readonly MultiObjectsAPI api;

        public MultiObjectsClientAdapter(MultiObjectsAPI api)
        {
            this.api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public Task<MultiObjectsSubmissionResponse> SubmitAsync(
            string imagePath,
            ThreeDInputSnapshot inputSnapshot,
            string authenticationToken,
            CancellationToken cancellationToken)
        {
            // The snapshot is required because its boxes become the box prompts.
            if (inputSnapshot == null)
                throw new ArgumentNullException(nameof(inputSnapshot));

            int imageWidth;
            int imageHeight;
            // The image is opened only to read its size. Disposing it before api.run releases the
            // file, which Image.FromFile otherwise keeps locked.
            using (Image image = Image.FromFile(imagePath))
            {
                imageWidth = image.Width;
                imageHeight = image.Height;
            }
            // Prompts are built before the request is sent, so a bad image size throws here and
            // the api is never called.
            string boxPromptsJson = BuildBoxPrompts(inputSnapshot, imageWidth, imageHeight);

            var completion = NewCompletion<MultiObjectsSubmissionResponse>();
            // The pixel dimensions are passed along with the prompts, which are expressed in those
            // same pixel units.
            api.run(imagePath, boxPromptsJson, imageWidth, imageHeight, authenticationToken, response =>
            {
                completion.TrySetResult(new MultiObjectsSubmissionResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Multi-Objects submission response."
                        : response.GetErrorInfo(),
                    TaskId = response?.GetString("id")
                });
            });
            return completion.Task;
        }

        public Task<MultiObjectsQueryResponse> QueryAsync(
            string remoteTaskId,
            string authenticationToken,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<MultiObjectsQueryResponse>();
            api.query(remoteTaskId, authenticationToken, response =>
            {
                // Parsing is delegated to ParseQueryResponse, which also handles a null response.
                completion.TrySetResult(ParseQueryResponse(response));
            });
            return completion.Task;
        }

        /// <summary>
        /// Builds the query result in stages and returns early at each point where nothing more can
        /// be found: no response, no assembly data, no part list, or no part with a URL. A model
        /// URL found inside the assembly object replaces one found at the top level.
        /// </summary>
        internal static MultiObjectsQueryResponse ParseQueryResponse(ResponseData response)
        {
            // FirstNonEmpty makes Error an empty string rather than null when neither source has
            // text.
            var parsed = new MultiObjectsQueryResponse
            {
                IsError = response == null || response.IsError(),
                Error = response == null
                    ? "Empty Multi-Objects query response."
                    : FirstNonEmpty(response.GetErrorInfo(), response.GetString("error")),
                Status = response?.GetString("status"),
                QueuePosition = response == null ? 0 : response.GetInt("queue_position"),
                AssemblyParts = new ThreeDViewerPart[0]
            };
            // With no response the result is an error with an empty part list and no model URL.
            if (response == null)
                return parsed;

            // Keys are tried in the listed order, and the first non-blank value wins.
            string directModelUrl = FirstNonEmpty(
                response.GetString("model_glb.url"),
                response.GetString("modelGlb.url"),
                response.GetString("combined_glb_url"),
                response.GetString("combined_model_url"),
                response.GetString("glb_url"));
            if (!String.IsNullOrWhiteSpace(directModelUrl))
                parsed.ModelUrl = directModelUrl;

            // A nested assembly object is looked for under "assembly" first, then under
            // "multi_objects".
            JObject assembly = response.GetJObject("assembly") ??
                response.GetJObject("multi_objects");
            if (assembly == null)
            {
                // With no nested object, top-level part and metadata arrays are wrapped into a
                // synthetic assembly object. DeepClone gives that object its own copies and leaves
                // the response's arrays untouched.
                JArray directIndividuals = response.GetArray("individual_glbs") ??
                    response.GetArray("individualGlbs");
                JArray directMetadata = response.GetArray("metadata");
                if (directIndividuals != null || directMetadata != null)
                {
                    assembly = new JObject();
                    if (directIndividuals != null)
                        assembly["individual_glbs"] = ((JToken)directIndividuals).DeepClone();
                    if (directMetadata != null)
                        assembly["metadata"] = ((JToken)directMetadata).DeepClone();
                }
            }
            if (assembly == null)
                return parsed;

            // SelectToken paths let "model_glb.url" read the url property of a nested model_glb
            // object.
            string assemblyModelUrl = GetTokenString(
                assembly,
                "model_glb.url",
                "modelGlb.url",
                "combined_glb_url",
                "combined_model_url",
                "glb_url");
            if (!String.IsNullOrWhiteSpace(assemblyModelUrl))
                parsed.ModelUrl = assemblyModelUrl;

            // Without a non-empty part list, only the status fields and any model URL are
            // returned.
            JArray individualTokens = assembly["individual_glbs"] as JArray ??
                assembly["individualGlbs"] as JArray;
            if (individualTokens == null || individualTokens.Count == 0)
                return parsed;

            // A missing metadata array becomes empty, so every part then gets null metadata.
            JArray metadataTokens = assembly["metadata"] as JArray ?? new JArray();
            var parsedParts = new List<ThreeDViewerPart>();
            var normalizedMetadataTokens = new JArray();
            for (int index = 0; index < individualTokens.Count; index++)
            {
                JToken partToken = individualTokens[index];
                // A part entry may be a plain URL string or an object whose URL sits under one of
                // several keys.
                string partUrl = partToken == null
                    ? String.Empty
                    : partToken.Type == JTokenType.String
                        ? partToken.ToString()
                        : GetTokenString(partToken, "url", "model_glb.url", "modelGlb.url", "glb_url");
                // Parts with a blank URL are dropped, and the remaining parts are renumbered
                // densely from 0.
                if (String.IsNullOrWhiteSpace(partUrl))
                    continue;

                // Metadata is matched by the original array index, not the new part number. For
                // example, with parts [a, "", c] and metadata [m0, m1, m2], part c becomes part 1
                // with a clone of m2 whose object_index is set to 1.
                JToken metadataToken = index < metadataTokens.Count
                    ? metadataTokens[index]?.DeepClone()
                    : null;
                if (metadataToken is JObject metadataObject)
                    metadataObject["object_index"] = parsedParts.Count;
                // Null metadata is still added, so the normalized metadata list stays aligned
                // one-to-one with the parsed parts.
                normalizedMetadataTokens.Add(metadataToken);

                // The local path is null here; it is filled in later, when finalization caches the
                // part.
                parsedParts.Add(new ThreeDViewerPart(
                    parsedParts.Count,
                    partUrl,
                    null,
                    metadataToken?.ToString(Formatting.None)));
            }

            // If every entry had a blank URL, no assembly data is returned.
            if (parsedParts.Count == 0)
                return parsed;

            // The normalized metadata list is stored together with fixed flag values in a single
            // object, which becomes AssemblyMetadataJson.
            JObject viewerMetadata = new JObject
            {
                ["metadata"] = normalizedMetadataTokens,
                ["metadata_authoritative"] = true,
                ["geometry_rotation_baked"] = true,
                ["translation_coordinate_system"] = "fal_camera"
            };
            parsed.AssemblyParts = parsedParts.ToArray();
            parsed.AssemblyMetadataJson = viewerMetadata.ToString(Formatting.None);
            return parsed;
        }

        /// <summary>
        /// Returns the input unchanged when it is blank, when the snapshot is null, or when it does
        /// not parse as a JSON object.
        /// </summary>
        internal static string AddInputLayoutToAssemblyMetadata(
            string assemblyMetadataJson,
            ThreeDInputSnapshot inputSnapshot)
        {
            if (String.IsNullOrWhiteSpace(assemblyMetadataJson) || inputSnapshot == null)
                return assemblyMetadataJson;

            JObject document;
            try
            {
                document = JObject.Parse(assemblyMetadataJson);
            }
            catch (JsonException)
            {
                return assemblyMetadataJson;
            }

            // A missing or non-positive source size becomes 1, so BuildBoxPrompts cannot throw
            // here. With a size of 1, each coordinate rounds to 0 or 1.
            int imageWidth = Math.Max(1, inputSnapshot.SourceWidth ?? 1);
            int imageHeight = Math.Max(1, inputSnapshot.SourceHeight ?? 1);
            // Any existing box_prompts, img_w and img_h values are overwritten.
            document["box_prompts"] = JArray.Parse(
                BuildBoxPrompts(inputSnapshot, imageWidth, imageHeight));
            document["img_w"] = imageWidth;
            document["img_h"] = imageHeight;
            return document.ToString(Formatting.None);
        }

        /// <summary>
        /// Download success or failure is reported only through the response object. A null
        /// response counts as an error.
        /// </summary>
        public Task<MultiObjectsDownloadResponse> DownloadAsync(
            string remoteUrl,
            string destinationPath,
            CancellationToken cancellationToken)
        {
            var completion = NewCompletion<MultiObjectsDownloadResponse>();
            api.downloadModel(remoteUrl, destinationPath, response =>
            {
                completion.TrySetResult(new MultiObjectsDownloadResponse
                {
                    IsError = response == null || response.IsError(),
                    Error = response == null
                        ? "Empty Multi-Objects download response."
                        : response.GetErrorInfo()
                });
            });
            return completion.Task;
        }

        /// <summary>
        /// Converts boxes given as fractions of the image into integer pixel corners. For example,
        /// X=0.25 and Width=0.5 with imageWidth=800 give x_min 200 and x_max 600. Math.Round uses
        /// banker's rounding by default, so 2.5 rounds to 2. object_id counts from 1 over non-null
        /// boxes only, in list order.
        /// </summary>
        internal static string BuildBoxPrompts(
            ThreeDInputSnapshot inputSnapshot,
            int imageWidth,
            int imageHeight)
        {
            if (inputSnapshot == null)
                throw new ArgumentNullException(nameof(inputSnapshot));
            if (imageWidth <= 0)
                throw new ArgumentOutOfRangeException(nameof(imageWidth));
            if (imageHeight <= 0)
                throw new ArgumentOutOfRangeException(nameof(imageHeight));

            var prompts = new JArray();
            int objectId = 0;
            foreach (ThreeDBoxSnapshot box in inputSnapshot.Boxes.Where(box => box != null))
            {
                objectId++;
                prompts.Add(new JObject
                {
                    ["x_min"] = (int)Math.Round(box.X * imageWidth),
                    ["y_min"] = (int)Math.Round(box.Y * imageHeight),
                    ["x_max"] = (int)Math.Round((box.X + box.Width) * imageWidth),
                    ["y_max"] = (int)Math.Round((box.Y + box.Height) * imageHeight),
                    ["object_id"] = objectId
                });
            }
            return prompts.ToString(Formatting.None);
        }

        /// <summary>
        /// Returns the first value that is not blank, or an empty string; it never returns null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(value => !String.IsNullOrWhiteSpace(value)) ?? String.Empty;
        }

        /// <summary>
        /// Tries each JSON path in order and returns the first non-blank value, or an empty string.
        /// </summary>
        private static string GetTokenString(JToken token, params string[] paths)
        {
            if (token == null)
                return String.Empty;
            foreach (string path in paths)
            {
                string value = token.SelectToken(path)?.ToString();
                if (!String.IsNullOrWhiteSpace(value))
                    return value;
            }
            return String.Empty;
        }

        /// <summary>
        /// Continuations run asynchronously so awaiting code does not run on the api callback
        /// thread.
        /// </summary>
        private static TaskCompletionSource<T> NewCompletion<T>()
        {
            return new TaskCompletionSource<T>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
