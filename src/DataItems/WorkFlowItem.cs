/*
 * Describes one workflow file for display: its name, path, and a preview image found beside it, or
 * a bundled json icon when no such image exists.
 */
using AIDesktopTools.Utils;
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems;

public class WorkFlowItem
{
    public string FileName { get; set; }
    public string FilePath { get; set; }
    public string PreviewPath { get; set; }
    public bool CanPreview { get; set; }


    public ImageSource FileNamePreview { get; set; }

    public WorkFlowItem(string file)
    {
        FileName = Path.GetFileName(file);
        FilePath = file;

        // E.g. "C:\flows\a.json" gives the base "C:\flows\a", which ImageUtils turns into an image
        // path that is then checked for existence.
        PreviewPath = Path.GetDirectoryName(file) + "\\" + Path.GetFileNameWithoutExtension(file);

        PreviewPath = ImageUtils.GetImageFileWithMultiExt(PreviewPath, "");
        if (!File.Exists(PreviewPath))//NotFoundImage
        {
            CanPreview = false;
            // A relative URI to the bundled icon; CanPreview false marks that no real preview
            // exists.
            Uri uri = new("\\Resource\\json.png", UriKind.Relative);
            FileNamePreview = new BitmapImage(uri);
        }
        else
        {
            CanPreview = true;
            FileNamePreview = ImageUtils.getImageSource(PreviewPath);
        }
    }
}
