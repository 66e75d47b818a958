/*
 * Contract for a host that can load a saved chat round item.
 */
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Interfaces
{
    public interface IAIAChatHost
    {
        void LoadHistory(AIAChatRoundItem item);
    }
}
