/*
 * Lets an application adjust a player when created and when templated.
 */
namespace Garteria
{
    public interface IPlayerHook
    {
        void OnCreate(WSPlayer player);
        void OnApplyTemplate(WSPlayer player);
    }
}
