/*
 * Predicate delegate deciding whether a given ResponseData counts as an error.
 */
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Interfaces
{
    public delegate bool RespHasError(ResponseData responseData);
}
