// Stand-in for the Rewired input library: a player's controllers and their input maps (enabled flags only).
namespace Rewired
{
    public class Player
    {
        public int id;
        public string name;
        public readonly ControllerHelper controllers = new ControllerHelper();

        public class ControllerHelper
        {
            public readonly MapHelper maps = new MapHelper();

            public class MapHelper
            {
                public bool allMapsEnabled = true;
                public void SetAllMapsEnabled(bool state) { allMapsEnabled = state; }
            }
        }
    }
}
