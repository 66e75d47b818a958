/*
 * An empty class: the constructor does nothing and there are no members.
 */
namespace AIDesktopTools.Server
{
    internal class Img2VideoAPI
    {
        public Img2VideoAPI()
        {
        }
    }
}
