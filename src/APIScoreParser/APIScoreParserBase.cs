/*
 * Empty common base for the parser classes below; it holds no state.
 */
namespace AIDesktopTools.APIScoreParser
{
    public class APIScoreParserBase
    {
        public APIScoreParserBase()
        {

        }
    }
}
