// Stand-in for Jotunn's extension methods: part 002 imports their namespace but calls none of them.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
