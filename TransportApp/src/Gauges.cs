/*
 * Maps gauge model identifiers to the view types that display them; each identifier ending in W
 * selects the wide view.
 */
namespace TransportApp
{
    public class Gauges
    {
        public static readonly Dictionary<string, Type> Known = new()
        {
            {"G808", typeof(G808Ui)},
            {"G808W", typeof(G808UiWide)},
            {"G812", typeof(G808Ui)},
            {"G812W", typeof(G808UiWide)},
            {"G806", typeof(G808Ui)},
            {"G806W", typeof(G808UiWide)}
        };
    }
}
