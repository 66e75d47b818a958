using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Reads and rewrites the JSON chunk of binary glTF (GLB) files.
    /// </summary>
    public static class GlbUtils
    {
        private const uint GlbMagic = 0x46546C67;
        private const uint JsonChunkType = 0x4E4F534A;
        private static readonly string[] NamedArrays = { "scenes", "nodes", "meshes", "materials", "textures", "images", "animations", "skins", "cameras" };

        /// <summary>
        /// Gives every scene, node, mesh, material and the like a name ending in the suffix, so
        /// models put side by side (in one viewer or imported into one host file) keep apart. An
        /// unnamed item is named after its kind and index. A file that is not a GLB is left as it is.
        /// </summary>
        public static void MakeInternalNamesUnique(string glbPath, string suffix)
        {
            if (!TryReadJson(glbPath, out JObject gltf, out byte[] data, out int jsonLength))
            {
                return;
            }

            foreach (string arrayName in NamedArrays)
            {
                if (!(gltf[arrayName] is JArray items))
                {
                    continue;
                }
                for (int index = 0; index < items.Count; index++)
                {
                    if (items[index] is JObject item)
                    {
                        string name = item.Value<string>("name");
                        item["name"] = (string.IsNullOrEmpty(name) ? arrayName + "_" + index : name) + "_" + suffix;
                    }
                }
            }

            // The JSON chunk is padded with spaces to a multiple of 4 bytes, as GLB requires.
            byte[] json = Encoding.UTF8.GetBytes(gltf.ToString(Formatting.None));
            int paddedLength = (json.Length + 3) & ~3;
            int rest = data.Length - 20 - jsonLength;
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(GlbMagic);
                writer.Write(BitConverter.ToUInt32(data, 4));
                writer.Write((uint)(20 + paddedLength + rest));
                writer.Write((uint)paddedLength);
                writer.Write(JsonChunkType);
                writer.Write(json);
                for (int i = json.Length; i < paddedLength; i++)
                {
                    writer.Write((byte)' ');
                }
                writer.Write(data, 20 + jsonLength, rest);
                writer.Flush();
                File.WriteAllBytes(glbPath, output.ToArray());
            }
        }

        /// <summary>
        /// The JSON of a GLB file; false when the file is missing or is not a GLB.
        /// </summary>
        private static bool TryReadJson(string glbPath, out JObject gltf, out byte[] data, out int jsonLength)
        {
            gltf = null;
            jsonLength = 0;
            data = File.Exists(glbPath) ? File.ReadAllBytes(glbPath) : new byte[0];
            if (data.Length < 20 || BitConverter.ToUInt32(data, 0) != GlbMagic || BitConverter.ToUInt32(data, 16) != JsonChunkType)
            {
                return false;
            }
            jsonLength = (int)BitConverter.ToUInt32(data, 12);
            gltf = JObject.Parse(Encoding.UTF8.GetString(data, 20, jsonLength));
            return true;
        }
    }
}
