using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Builds decks from the built-in templates, each a file &lt;name&gt;.pptx whose first slide is the cover
    /// and whose second slide is the pattern of every content slide.
    /// </summary>
    public static class PptTemplateEngine
    {
        public static string GetTemplateCacheDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesignToolbox", "ppt_templates");
        }

        public static bool IsTemplateAvailable(string template, string dir)
        {
            return !string.IsNullOrEmpty(template) && !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, template + ".pptx"));
        }

        /// <summary>
        /// The folder that holds the template: the shipped Skills/pptx/templates, else the cache; null when
        /// neither has it (there is no address to fetch templates from).
        /// </summary>
        public static Task<string> EnsureTemplateAsync(string template)
        {
            foreach (var dir in new[] { Path.Combine(ScriptExecutor.GetSkillsDir(), "pptx", "templates"), GetTemplateCacheDir() })
            {
                if (IsTemplateAvailable(template, dir)) return Task.FromResult(dir);
            }
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// Writes the deck to outputPath: the cover gets the title and subtitle, then one copy of the pattern
        /// slide per entry of slides with its title and content (one paragraph a line). Returns the slide
        /// count, cover included.
        /// </summary>
        public static int CreateFromTemplate(string template, string dir, string title, string subtitle, JArray slides, string outputPath)
        {
            File.Copy(Path.Combine(dir, template + ".pptx"), outputPath, true);
            using (var doc = PresentationDocument.Open(outputPath, true))
            {
                var presentation = doc.PresentationPart;
                var slideIds = presentation.Presentation.SlideIdList;
                var templateSlides = slideIds.Elements<P.SlideId>().ToList();
                Fill((SlidePart)presentation.GetPartById(templateSlides[0].RelationshipId), title, subtitle);

                var pattern = (SlidePart)presentation.GetPartById(templateSlides[1].RelationshipId);
                uint nextId = templateSlides.Max(s => s.Id.Value) + 1;
                foreach (var item in slides ?? new JArray())
                {
                    var part = presentation.AddNewPart<SlidePart>();
                    using (var stream = pattern.GetStream()) part.FeedData(stream);
                    part.AddPart(pattern.SlideLayoutPart);
                    Fill(part, item["title"]?.ToString() ?? "", item["content"]?.ToString() ?? "");
                    slideIds.Append(new P.SlideId { Id = nextId++, RelationshipId = presentation.GetIdOfPart(part) });
                }

                // The pattern and any other template slide after the cover are dropped.
                foreach (var slideId in templateSlides.Skip(1))
                {
                    var part = presentation.GetPartById(slideId.RelationshipId);
                    slideId.Remove();
                    presentation.DeletePart(part);
                }
                presentation.Presentation.Save();
            }
            return 1 + (slides?.Count ?? 0);
        }

        /// <summary>
        /// Title placeholders get the title; every other text placeholder gets the text.
        /// </summary>
        private static void Fill(SlidePart slide, string title, string text)
        {
            foreach (var shape in slide.Slide.Descendants<P.Shape>())
            {
                var placeholder = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.GetFirstChild<P.PlaceholderShape>();
                if (placeholder == null || shape.TextBody == null) continue;
                var type = placeholder.Type?.Value;
                bool isTitle = type == P.PlaceholderValues.Title || type == P.PlaceholderValues.CenteredTitle;
                shape.TextBody.RemoveAllChildren<D.Paragraph>();
                foreach (var line in (isTitle ? title : text).Replace("\r", "").Split('\n'))
                    shape.TextBody.Append(new D.Paragraph(new D.Run(new D.Text(line))));
            }
            slide.Slide.Save();
        }
    }
}
