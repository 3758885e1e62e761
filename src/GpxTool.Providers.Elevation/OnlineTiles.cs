using System.IO.Compression;

namespace GpxTool.Providers.Elevation;

/// <summary>
/// DEM tiles from a data server, served as gzipped .hgt files and kept unpacked in a cache folder.
/// A tile the server does not have is remembered as a miss, so it is not asked for again.
/// </summary>
public sealed class OnlineTiles
{

   private readonly Func<string, CancellationToken, Task<Stream?>> _fetch;

   public OnlineTiles(string folder, Func<string, CancellationToken, Task<Stream?>> fetch)
   {
      Folder = folder;
      _fetch = fetch;
   }

   public string Folder { get; }

   /// <summary>The folder for elevation tiles within a tile cache.</summary>
   public static string FolderIn(string tileCache)
   {
      return Path.Combine(tileCache, "elevation");
   }

   /// <summary>What is in a folder, without deciding whether it is to be used.</summary>
   public static IEnumerable<string> CachedIn(string folder)
   {
      return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.hgt") : [];
   }

   /// <summary>
   /// The tiles the points fall in, once each, as <c>S47E010</c>-style names.
   /// </summary>
   public static IReadOnlyList<string> Under(IEnumerable<(double latitude, double longitude)> points)
   {
      // Floor, not truncation, so a point at -0.5 lands in tile -1, e.g. S01 rather than N00.
      return points.Select(point => (South: (int)Math.Floor(point.latitude), West: (int)Math.Floor(point.longitude)))
                   .Distinct()
                   .Select(tile => Name(tile.South, tile.West))
                   .ToList();
   }

   public static string Name(int south, int west)
   {
      // Latitude takes two digits and longitude three: (47, 10) gives N47E010, (-1, -71) gives
      // S01W071.
      return FormattableString.Invariant($"{(south < 0 ? 'S' : 'N')}{Math.Abs(south):00}{(west < 0 ? 'W' : 'E')}{Math.Abs(west):000}");
   }

   /// <summary>Tiles the cache lacks — those the server has not answered for stay off the list.</summary>
   public IReadOnlyList<string> Missing(IEnumerable<string> names)
   {
      // A .none marker counts as settled, so a tile the server lacked is not fetched again until
      // the marker is removed.
      return names.Where(name => !File.Exists(Hgt(name)) && !File.Exists(None(name))).ToList();
   }

   /// <summary>
   /// Writes the unpacked tile through a file of its own, renamed over the cached one once the
   /// whole tile is there — a download cut off in the middle leaves what it was, not half a tile.
   /// </summary>
   public async Task Fetch(string name, CancellationToken cancel)
   {
      Directory.CreateDirectory(Folder);

      await using var gzipped = await _fetch(name, cancel);

      if (gzipped is null)
      {
         // An empty marker file records the miss; only its presence is ever checked.
         await File.WriteAllTextAsync(None(name), "", cancel);
         return;
      }

      var part = Hgt(name) + ".part";

      try
      {
         // Both streams close before the move, so the part file is complete and no longer held
         // open.
         await using (var unpacked = File.Create(part))
         await using (var gzip = new GZipStream(gzipped, CompressionMode.Decompress))
            await gzip.CopyToAsync(unpacked, cancel);

         // Overwrite allowed, so a tile already cached is replaced whole.
         File.Move(part, Hgt(name), true);
      }
      finally
      {
         // Deleting a file that was moved away does nothing, so this only clears a part left by a
         // failed or cancelled copy.
         File.Delete(part);
      }
   }


   private string Hgt(string name)
   {
      return Path.Combine(Folder, name + ".hgt");
   }

   private string None(string name)
   {
      return Path.Combine(Folder, name + ".none");
   }
}
