// Stand-in for the phone's Start screen tiles (Microsoft.Phone.Shell: ShellTile and its data):
// the app's own tile, then each tile the app pins, for as long as the phone runs, each with the
// data it was last given; the launcher lists them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Phone.Shell
{
    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
        public Uri BackBackgroundImage { get; set; }
    }

    public class FlipTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
        public Uri BackBackgroundImage { get; set; }
        public string WideBackContent { get; set; }
        public Uri SmallBackgroundImage { get; set; }
        public Uri WideBackgroundImage { get; set; }
        public Uri WideBackBackgroundImage { get; set; }
    }

    public sealed class ShellTile
    {
        static readonly List<ShellTile> _tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative), null) };

        ShellTile(Uri navigationUri, ShellTileData data)
        {
            NavigationUri = navigationUri;
            Data = data;
        }

        /// <summary>
        /// The app's own tile first, then those it pinned.
        /// </summary>
        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { lock (_tiles) return _tiles.ToList(); }
        }

        public Uri NavigationUri { get; private set; }

        internal ShellTileData Data { get; private set; }

        public void Update(ShellTileData data)
        {
            Data = data;
        }

        /// <summary>
        /// Pins a tile that starts the app at the address; a second tile for one address is
        /// refused, as on the phone.
        /// </summary>
        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            lock (_tiles)
            {
                if (_tiles.Any(t => t.NavigationUri.OriginalString == navigationUri.OriginalString))
                    throw new InvalidOperationException("Tiles can only be created once for each address.");
                _tiles.Add(new ShellTile(navigationUri, initialData));
            }
        }
    }
}
