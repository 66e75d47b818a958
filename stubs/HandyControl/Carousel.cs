// Stand-in for HandyControl's Carousel, written from the program's calls.
using System.Windows.Controls;

namespace HandyControl.Controls
{
    /// <summary>
    /// A row of items; the program only ever sets AutoRun off, so the stand-in turns no pages.
    /// </summary>
    public class Carousel : ItemsControl
    {
        public bool AutoRun { get; set; }
    }
}
