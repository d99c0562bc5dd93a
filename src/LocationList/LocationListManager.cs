/*
 * Stores spots on the device as one JSON file per spot, named by its id, plus photo files named by
 * image id, and hands them out through thread-pool tasks. The operations that touch spot files
 * take one static lock, so reads and writes from every instance are serialized. A spot's Images
 * field is a comma-separated list of image ids, which ties the spot file to the files in the image
 * directory. UpdateAsync copies new photos in from the temp directory and deletes photos dropped
 * from the list, and DeleteAsync removes a spot with its photos. The temp directory holds photos
 * until the spot is saved, and DeleteTempImages empties it.
 */
using Android.Content;
using Android.Graphics;
using CoreDroid;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace QzDroid.LocationList
{
    /// <summary>
    /// Spot list kept on the phone: one JSON file per spot and its photos under the app's files directory
    /// </summary>
    public class LocationListManager
    {
        /// <summary>
        /// Entry of the spot list: the spot id and the UTC time its file was last written.
        /// </summary>
        public class ItemInfo
        {
            public string Id { get; set; }
            public DateTime DateTime { get; set; }
        }

        /// <summary>
        /// Everything the user edits for a spot, serialized as is inside the spot file, so renaming
        /// a property means existing files no longer fill that value.
        /// </summary>
        public class ItemInfoDetail
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public double Altitude { get; set; }
            public int Quality { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Comma-separated image ids, each the file name of a photo in the image directory;
            /// empty entries are skipped, so "a.jpg,,b.jpg" names two photos.
            /// </summary>
            public string Images { get; set; }
        }

        // Content of a spot file
        private class StoredItem
        {
            /// <summary>
            /// UTC time of the last save, set by UpdateAsync; GetListAsync sorts by it.
            /// </summary>
            public DateTime DateTime { get; set; }
            public ItemInfoDetail Detail { get; set; }
        }

        /// <summary>
        /// Static, so every manager in the process shares it and no two locked operations read and
        /// write the spot files at the same time.
        /// </summary>
        private static readonly object FileLock = new object();

        private readonly string DataDirectory;
        private readonly string ImageDirectory;

        public string ImageTempDirectory { get; private set; }

        public LocationListManager(Context context)
        {
            // The spot files sit directly in LocationList, next to its Images and ImageTemp
            // subdirectories.
            DataDirectory = Path.Combine(context.GetExternalFilesDir(null).AbsolutePath, "LocationList");
            ImageDirectory = Path.Combine(DataDirectory, "Images");
            ImageTempDirectory = Path.Combine(DataDirectory, "ImageTemp");

            // CreateDirectory also creates missing parents, so these two calls create
            // DataDirectory too; it does nothing when the directory exists.
            Directory.CreateDirectory(ImageDirectory);
            Directory.CreateDirectory(ImageTempDirectory);
        }

        private string GetItemFileName(string id)
        {
            return Path.Combine(DataDirectory, id + ".json");
        }

        /// <summary>
        /// Every caller holds FileLock. A missing spot raises FileNotFoundException with only the
        /// id as message.
        /// </summary>
        private StoredItem ReadItem(string id)
        {
            var fileName = GetItemFileName(id);
            if (!File.Exists(fileName))
                throw new FileNotFoundException(id);

            return JsonSerializer.Deserialize<StoredItem>(File.ReadAllText(fileName));
        }

        private static string[] SplitImages(string images)
        {
            // A null list counts as empty; RemoveEmptyEntries drops the blanks left by leading,
            // trailing or doubled commas.
            return (images ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        }

        public virtual Task<ItemInfo[]> GetListAsync()
        {
            return Task.Run(() =>
            {
                lock (FileLock)
                {
                    var list = new List<ItemInfo>();
                    // Only the *.json files directly in DataDirectory are read; the Images and
                    // ImageTemp subdirectories are not searched.
                    foreach (var fileName in Directory.GetFiles(DataDirectory, "*.json"))
                    {
                        var item = JsonSerializer.Deserialize<StoredItem>(File.ReadAllText(fileName));
                        // The id comes from the file content, not from the file name.
                        list.Add(new ItemInfo { Id = item.Detail.Id, DateTime = item.DateTime });
                    }
                    // Oldest save first; OrderBy is stable, so spots with equal times keep the
                    // directory order.
                    return list.OrderBy(i => i.DateTime).ToArray();
                }
            });
        }

        public virtual Task<ItemInfoDetail> GetDetailAsync(string id)
        {
            return Task.Run(() =>
            {
                lock (FileLock)
                {
                    return ReadItem(id).Detail;
                }
            });
        }

        /// <summary>
        /// Decodes the whole photo and scales it with Tools.CreateThumbnail; a missing file raises
        /// FileNotFoundException inside the returned task.
        /// </summary>
        public virtual Task<Bitmap> GetThumbImageAsync(string imageId, int height)
        {
            return Task.Run(() =>
            {
                var fileName = GetImageFileName(imageId);
                if (!File.Exists(fileName))
                    throw new FileNotFoundException(imageId);

                return Tools.CreateThumbnail(BitmapFactory.DecodeFile(fileName), height);
            });
        }

        public virtual string GetImageFileName(string imageId)
        {
            return Path.Combine(ImageDirectory, imageId);
        }

        /// <summary>
        /// Same as the overload with no new photos: only the spot file is written and dropped
        /// photos are removed.
        /// </summary>
        public Task UpdateAsync(ItemInfoDetail item, bool update)
        {
            return UpdateAsync(item, update, new string[0]);
        }

        /// <summary>
        /// update is true when editing a stored spot; only then are photos named by the stored
        /// version but not by item deleted. updatedImageFileIds lists photos taken while editing,
        /// which still sit in the temp directory.
        /// </summary>
        public virtual Task UpdateAsync(ItemInfoDetail item, bool update, string[] updatedImageFileIds)
        {
            return Task.Run(() =>
            {
                lock (FileLock)
                {
                    var images = SplitImages(item.Images);

                    // New photos wait in the temp directory (a photo deleted before OK is gone from there)
                    foreach (var imageId in updatedImageFileIds)
                    {
                        var tempFile = Path.Combine(ImageTempDirectory, imageId);
                        // A temp photo is copied only if the spot still names it; true overwrites
                        // an older photo of the same id. The temp file stays until
                        // DeleteTempImages.
                        if (images.Contains(imageId) && File.Exists(tempFile))
                            File.Copy(tempFile, GetImageFileName(imageId), true);
                    }

                    // Photos no longer named by the spot are removed
                    if (update && File.Exists(GetItemFileName(item.Id)))
                    {
                        // Old list minus new list: with old "a,b,c" and new "a,c" only b is
                        // deleted. This must run before the spot file is rewritten, since
                        // afterwards the old list is gone.
                        foreach (var imageId in SplitImages(ReadItem(item.Id).Detail.Images).Except(images))
                            File.Delete(GetImageFileName(imageId));
                    }

                    // Every save stamps the current UTC time, so an edited spot moves to the end
                    // of GetListAsync.
                    var stored = new StoredItem
                    {
                        DateTime = DateTime.UtcNow,
                        Detail = item,
                    };
                    // WriteAllText creates or overwrites, so the same call serves new and edited
                    // spots.
                    File.WriteAllText(GetItemFileName(item.Id), JsonSerializer.Serialize(stored));
                }
            });
        }

        /// <summary>
        /// Each id needs a spot file: a missing one throws from ReadItem and ends the loop, leaving
        /// earlier ids deleted and later ones untouched.
        /// </summary>
        public virtual Task DeleteAsync(string[] ids)
        {
            return Task.Run(() =>
            {
                lock (FileLock)
                {
                    foreach (var id in ids)
                    {
                        var item = ReadItem(id);
                        // Photos go first, then the spot file that names them.
                        foreach (var imageId in SplitImages(item.Detail.Images))
                            File.Delete(GetImageFileName(imageId));

                        File.Delete(GetItemFileName(id));
                    }
                }
            });
        }

        /// <summary>
        /// Runs synchronously and outside FileLock; every photo still in the temp directory is
        /// lost, so UpdateAsync must have copied the wanted ones first.
        /// </summary>
        public void DeleteTempImages()
        {
            foreach (var fileName in Directory.GetFiles(ImageTempDirectory))
                File.Delete(fileName);
        }
    }
}
