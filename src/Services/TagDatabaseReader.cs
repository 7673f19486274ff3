/*
 * Loads tag definitions from a JSON file whose location ResolvePath can find. Read accepts three
 * root shapes: an array of tags, an object with a "tags" array, or a single tag object. Any other
 * root kind yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Runtime.Modules.OPCServer.Models;

namespace Runtime.Modules.OPCServer.Services
{
    /// <summary>
    /// Reads tag definitions from a JSON file.
    /// Expected format: either a JSON array of TagDefinition, or an object with "tags" array.
    /// </summary>
    public static class TagDatabaseReader
    {
        /// <summary>
        /// Makes property names match regardless of case, so "name" and "Name" both fill
        /// TagDefinition.Name.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public static List<TagDefinition> Read(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Tag database file not found: " + path);

            string json = File.ReadAllText(path);
            // The text is parsed once only to inspect the root kind, then deserialized; malformed
            // JSON throws here.
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                return JsonSerializer.Deserialize<List<TagDefinition>>(json, JsonOptions)
                       ?? new List<TagDefinition>();
            }

            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Root object may have a "tags" property
                if (doc.RootElement.TryGetProperty("tags", out var tagsEl) &&
                    tagsEl.ValueKind == JsonValueKind.Array)
                {
                    // Only the "tags" array is deserialized; other properties of the root object
                    // are ignored.
                    return JsonSerializer.Deserialize<List<TagDefinition>>(tagsEl.GetRawText(), JsonOptions)
                           ?? new List<TagDefinition>();
                }

                // Otherwise try deserializing the whole object as a single tag
                var single = JsonSerializer.Deserialize<TagDefinition>(json, JsonOptions);
                return single == null ? new List<TagDefinition>() : new List<TagDefinition> { single };
            }

            // A root that is a string, number, bool or null gives an empty list rather than an
            // error.
            return new List<TagDefinition>();
        }

        public static string ResolvePath(string path = null)
        {
            // An explicit path is used only if the file exists; otherwise the candidates below are
            // searched in order.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return path;

            string[] candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Data", "tags.json"),
                Path.Combine(AppContext.BaseDirectory, "tags.json"),
            };

            foreach (var c in candidates)
            {
                if (File.Exists(c))
                    return c;
            }

            throw new FileNotFoundException(
                "Could not find tags.json. Place it in the Data/ folder next to the executable.");
        }
    }
}
