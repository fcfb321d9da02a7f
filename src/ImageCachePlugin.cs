/*
 * Keeps a disk cache of images downloaded by URL, written into numbered slot files that are reused
 * in a ring of fileCountLimit slots, and maps each URL to its slot in a CacheInfo record stored as
 * JSON next to the images. InitEnv must run first: it sets the directory and either reloads the
 * stored record or resets it when the limits differ. AddImage, AddImageList and ClearAll return at
 * once and do their work on thread-pool tasks under one lock. SaveCacheInfo waits for pending
 * AddImage tasks before writing the record. GetCachedImagePath answers synchronously under the
 * same lock and falls back to the URL itself.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tizen.TV.Service.SAFCommonPluginLog;
using Tizen.TV.Service.SAFSdk;
using Tizen.TV.FLUX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Tizen.TV.Service.ImageCachePlugin
{
    public class ImageCachePlugin : UtilityPlugIn
    {
        /// <summary>
        /// Serialized as a whole by JsonConvert into CACHE_FILE_NAME. Size limits are in kilobytes,
        /// and hashDict maps a url to its slot number as a string; the file name is that slot
        /// number plus imagePostfix.
        /// </summary>
        private class CacheInfo
        {
            public int totalFileSizeLimit;
            public int singleFileSizeLimit;
            public int fileCountLimit;
            /// <summary>
            /// Slot the next stored image takes. The wrap in the add methods keeps it in
            /// 0..fileCountLimit-1, so once the ring has filled it is also the oldest slot.
            /// </summary>
            public int currentCount;
            public Dictionary<string, string> hashDict = new Dictionary<string, string>();
        }
        
        // add a string to end of the file, to avoid the app close when the file is saving
        // in that case, the file will be saved partially and cause load failed 
        private const string SAFE_END = "SAFEEND";
        /// <summary>
        /// Lives in the image directory, so its own size counts toward the total summed by
        /// CheckDirectorySize.
        /// </summary>
        private const string CACHE_FILE_NAME = "CacheInfo.data";
        /// <summary>
        /// Replaced for each URL by the add tasks and used only while threadLock is held.
        /// </summary>
        private ImageBuffer imageBuffer;
        /// <summary>
        /// Slot files are found by appending the current postfix, so after the postfix changes,
        /// earlier slot files fail the existence check in GetCachedImagePath and the URL comes back
        /// unchanged.
        /// </summary>
        private string imagePostfix = ".jpg";
        private string cacheDirPath = "";
        private string cacheFilePath = "";

        /// <summary>
        /// Serializes the add, clear and save tasks and GetCachedImagePath over cacheInfo,
        /// imageBuffer and the slot files.
        /// </summary>
        private object threadLock = new object();
        private CacheInfo cacheInfo = new CacheInfo();
        /// <summary>
        /// Number of AddImage calls whose task has not finished. SaveCacheInfo polls it.
        /// </summary>
        private int addImageTaskCount = 0;

        public ImageCachePlugin() : base()
        {
            
        }

        /// <summary>
        /// Until this succeeds, cacheDirPath and cacheFilePath are empty and every path the other
        /// methods build is wrong. It returns false for an empty path or when the directory or
        /// record file cannot be created. The stored record is reused only when all three limits
        /// match the arguments. Otherwise the limits are overwritten and currentCount returns to 0.
        /// </summary>
        public bool InitEnv(string cacheDirPath, int singleFileSizeLimit = 1024, int totalFileSizeLimit = 1024, int fileCountLimit = 50)
        {
            PluginLogger.I("cacheDirPath = " + cacheDirPath + ",totalFileSizeLimit = " + totalFileSizeLimit + ",singleFileSizeLimit = " 
                + singleFileSizeLimit + ",fileCountLimit = " + fileCountLimit);
            if (string.IsNullOrEmpty(cacheDirPath))
            {
                PluginLogger.I("cachePath is empty");
                return false;
            }

            if (!Directory.Exists(cacheDirPath))
            {
                PluginLogger.I("cachePath is not exist");
                // create if path not exist
                try
                {
                    Directory.CreateDirectory(cacheDirPath);
                }
                catch (Exception e)
                {
                    PluginLogger.E("Create directory failed!!! " + e.Message);
                    return false;
                }
            }

            this.cacheDirPath = cacheDirPath;
            // For example, "/cache" gives "/cache/CacheInfo.data".
            cacheFilePath = this.cacheDirPath + "/" + CACHE_FILE_NAME;
            // cacheInfo not exist, init it
            bool cacheDataValid = false;
            if (File.Exists(cacheFilePath))
            {
                PluginLogger.I("cacheFile exist");
                // check if cacheInfo exist
                if (LoadCacheInfo())
                {
                    PluginLogger.I("cache data exist");
                    if (totalFileSizeLimit == cacheInfo.totalFileSizeLimit
                        && singleFileSizeLimit == cacheInfo.singleFileSizeLimit
                        && fileCountLimit == cacheInfo.fileCountLimit)
                    {
                        PluginLogger.I("cache data valid");
                        cacheDataValid = true;
                    }
                    else
                    {
                        PluginLogger.I("cache data init info changed");
                        cacheDataValid = false;
                    }
                }
            }

            // if cacheInfo not exist or params are not match, create a new cacheInfo
            if (!cacheDataValid)
            {
                PluginLogger.I("cache data is not exist or valid");

                try
                {
                    // The using with an empty statement creates or truncates the file and closes
                    // its handle at once. The empty file has no SAFE_END, so LoadCacheInfo rejects
                    // it until SaveCacheInfoDirectly writes a full record.
                    using (File.Create(cacheFilePath)) ;
                    cacheInfo.totalFileSizeLimit = totalFileSizeLimit;
                    cacheInfo.singleFileSizeLimit = singleFileSizeLimit;
                    cacheInfo.fileCountLimit = fileCountLimit;
                    cacheInfo.currentCount = 0;
                }
                catch (Exception e)
                {
                    PluginLogger.E("Create hash file failed!!! " + e.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the postfix before InitEnv runs. A null or empty postfix keeps the current one,
        /// which is ".jpg" by default.
        /// </summary>
        public bool InitEnvWithFilePostfix(string cacheDirPath, int singleFileSizeLimit = 1024, int totalFileSizeLimit = 1024, int fileCountLimit = 50, string ImagePostFix = ".jpg")
        {
            PluginLogger.I("ImagePostFix = " + ImagePostFix);
            if(!string.IsNullOrEmpty(ImagePostFix))
            {
                imagePostfix = ImagePostFix;
            }
            return InitEnv(cacheDirPath, singleFileSizeLimit, totalFileSizeLimit, fileCountLimit);
        }

        public void AddImage(string url, bool save)
        {
            PluginLogger.I("");
            // Counted on the caller's thread before Task.Run, so SaveCacheInfo also waits for
            // tasks that are queued but not yet started.
            Interlocked.Increment(ref addImageTaskCount);
            Task.Run(() =>
            {
                // use thread lock to avoid saving in download thread crash the app.
                PluginLogger.I("wait for lock");
                lock (threadLock)
                {
                    PluginLogger.I("get lock");
                    try
                    {

                        // For example, directory "/cache", currentCount 7 and ".jpg" give
                        // "/cache/7.jpg", which overwrites whatever image held slot 7.
                        string fileName = cacheDirPath + "/" + cacheInfo.currentCount + imagePostfix;
                        PluginLogger.I("fileName = " + fileName);
                        imageBuffer = new ImageBuffer(url);
                        // The whole image is written before its size is checked. When
                        // CheckFileSize finds it too large, it deletes the file and none of the
                        // bookkeeping below runs, so currentCount does not move and the next image
                        // reuses the slot.
                        imageBuffer.SaveToFile(fileName);

                        // check if need to delete the saved file 
                        if (!CheckFileSize(fileName))
                        {
                            // remove url hash pair if url already exists, 
                            // will add again below with the newest index
                            if (cacheInfo.hashDict.ContainsKey(url))
                            {
                                // delete the file for old image, unless it is the slot just written
                                if (cacheInfo.hashDict[url] != cacheInfo.currentCount.ToString())
                                {
                                    // Removes the URL's previous slot file so that each URL maps
                                    // to exactly one file. The slot just written is excluded
                                    // because it already holds the new image.
                                    File.Delete(cacheDirPath + "/" + cacheInfo.hashDict[url] + imagePostfix);
                                }
                                cacheInfo.hashDict.Remove(url);
                            }

                            // check if another url need to be removed first
                            foreach (KeyValuePair<string, string> d in cacheInfo.hashDict)
                            {
                                // A different URL still mapped to this slot would now point at the
                                // file just overwritten. Breaking right after the Remove also
                                // keeps the foreach from advancing over a modified dictionary,
                                // which would throw.
                                if (d.Value == cacheInfo.currentCount.ToString())
                                {
                                    PluginLogger.I("another file with same value, need to remove, cacheInfo.currentCount = " + cacheInfo.currentCount);
                                    cacheInfo.hashDict.Remove(d.Key);
                                    break;
                                }
                            }

                            // add hash pair
                            cacheInfo.hashDict.Add(url, cacheInfo.currentCount.ToString());

                            // With fileCountLimit 50, slot 49 moves to 50 and is wrapped to 0, so
                            // the ring never holds more than 50 slot files.
                            cacheInfo.currentCount++;
                            PluginLogger.I("currentCount = " + cacheInfo.currentCount);
                            if (cacheInfo.currentCount >= cacheInfo.fileCountLimit)
                            {
                                cacheInfo.currentCount = 0;
                            }
                            // Runs after currentCount has moved, so any DeleteOldImages walk
                            // starts at the slot after the image just added.
                            CheckDirectorySize();
                        }
                    
                        if (save)
                        {
                            PluginLogger.I("need to save cache info");
                            // Called directly because this task already holds threadLock.
                            SaveCacheInfoDirectly();
                        }

                    }
                    catch (Exception e)
                    {
                        // Download, write and delete failures are logged and swallowed. Any
                        // hashDict or currentCount change made before the throw stays, and the
                        // save above is skipped.
                        PluginLogger.E("exception: " + e.Message);
                    }
                    finally
                    {
                        // Decremented even on failure, so SaveCacheInfo's wait loop is not held up
                        // by a task that threw.
                        Interlocked.Decrement(ref addImageTaskCount);
                    }

                    PluginLogger.I("release lock");
                }
            });
        }

        /// <summary>
        /// Runs one task for the whole list. URLs already in hashDict are skipped, not refreshed as
        /// in AddImage, and no per-file size check is done. The task does not touch
        /// addImageTaskCount, so only the lock orders it against SaveCacheInfo.
        /// </summary>
        public void AddImageList(List<string> urlList, bool save)
        {
            PluginLogger.I("");
            Task.Run(() =>
            {
                // use thread lock to avoid saving in download thread crash the app.
                PluginLogger.I("wait for lock");
                lock (threadLock)
                {
                    PluginLogger.I("get lock");
                    try
                    {
                        foreach (string url in urlList)
                        {
                            PluginLogger.I("url = " + url);
                        }

                        // don't need to check file size and directory size, while can to save time
                        foreach (string url in urlList)
                        {
                            if(cacheInfo.hashDict.ContainsKey(url))
                            {
                                continue;
                            }

                            // Same slot naming as AddImage: each new URL takes currentCount and
                            // overwrites that slot file.
                            string fileName = cacheDirPath + "/" + cacheInfo.currentCount + imagePostfix;
                            PluginLogger.I("fileName = " + fileName);
                            imageBuffer = new ImageBuffer(url);
                            imageBuffer.SaveToFile(fileName);

                            PluginLogger.I("SaveToFile end");
                            // As in AddImage, another url that still holds this slot is dropped.
                            foreach (KeyValuePair<string, string> d in cacheInfo.hashDict)
                            {
                                if (d.Value == cacheInfo.currentCount.ToString())
                                {
                                    cacheInfo.hashDict.Remove(d.Key);
                                    break;
                                }
                            }

                            // add hash pair
                            cacheInfo.hashDict.Add(url, cacheInfo.currentCount.ToString());

                            cacheInfo.currentCount++;                            
                            PluginLogger.I("currentCount = " + cacheInfo.currentCount);
                            if (cacheInfo.currentCount >= cacheInfo.fileCountLimit)
                            {
                                cacheInfo.currentCount = 0;
                            }
                        }

                        // Done once for the whole list, so at most one DeleteOldImages pass runs
                        // however many images were added.
                        CheckDirectorySize();

                        if (save)
                        {
                            PluginLogger.I("need to save cache info");
                            SaveCacheInfoDirectly();
                        }                        

                    }
                    catch (Exception e)
                    {
                        // An exception stops the remaining URLs. Entries stored earlier stay in
                        // hashDict, but the record is not saved.
                        PluginLogger.E("exception: " + e.Message);
                    }

                    PluginLogger.I("release lock");

                }
            });
        }

        public void SaveCacheInfo()
        {
            PluginLogger.I("");
            // The loop sleeps one second per pass, so it waits at most about 60 seconds and then
            // saves even if AddImage tasks are still pending.
            int count = 60;
            Task.Run(() =>
            {
                // wait if addImage ongoing
                while (addImageTaskCount > 0 && count > 0)
                {
                    Thread.Sleep(1000);
                    PluginLogger.I("addImageTaskCount = " + addImageTaskCount + ", count = " + count);
                    count--;
                }

                // The same lock as the tasks that change cacheInfo.
                lock (threadLock)
                {
                    SaveCacheInfoDirectly();
                }
                PluginLogger.I("");
            });
        }

        /// <summary>
        /// Callers hold threadLock, so the serialized record matches the slot files at that moment.
        /// </summary>
        private void SaveCacheInfoDirectly()
        {
            PluginLogger.I("");
            string json = JsonConvert.SerializeObject(cacheInfo);
            json += SAFE_END;
            // WriteAllText replaces the whole file. A write cut short leaves the text without
            // SAFE_END, and LoadCacheInfo then rejects it.
            File.WriteAllText(cacheFilePath, json);
            PluginLogger.I("");
        }

        /// <summary>
        /// Blocks while an add or clear task holds the lock, including any download inside it. For
        /// example, a URL mapped to "7" with directory "/cache" gives "/cache/7.jpg". An unknown
        /// URL comes back unchanged.
        /// </summary>
        public string GetCachedImagePath(string url)
        {
            PluginLogger.I("url = " + url);
            string cachedUrl = url;
            lock (threadLock)
            {
                if (cacheInfo != null && cacheInfo.hashDict != null)
                {
                    if (cacheInfo.hashDict.ContainsKey(url))
                    {
                        cachedUrl = cacheDirPath + "/" + cacheInfo.hashDict[url] + imagePostfix;
                        // The mapping can outlive its file, for instance after an oversized image
                        // overwrote and then deleted the slot, so the file's existence is checked
                        // before its path is handed out.
                        if(!File.Exists(cachedUrl))
                        {
                            PluginLogger.I("File not exist!!!");
                            cachedUrl = url;
                        }
                    }
                }
            }

            PluginLogger.I("cachedUrl = " + cachedUrl);
            return cachedUrl;
        }

        /// <summary>
        /// Deletes only the slot files that hashDict references, then empties the map and saves.
        /// Slot files that no URL maps to stay on disk.
        /// </summary>
        public void ClearAll()
        {
            PluginLogger.I("");
            Task.Run(() =>
            {
                // use thread lock to avoid saving in download thread crash the app.
                PluginLogger.I("wait for lock");
                lock (threadLock)
                {
                    PluginLogger.I("get lock");
                    try
                    {
                        if (cacheInfo != null && cacheInfo.hashDict != null)
                        {
                            // delete files
                            foreach (string name in cacheInfo.hashDict.Values)
                            {
                                PluginLogger.I("Delete file " + name);
                                // File.Delete does not throw for a file that does not exist.
                                File.Delete(cacheDirPath + "/" + name + imagePostfix);
                            }
                            cacheInfo.hashDict.Clear();
                            // The next added image goes to slot 0.
                            cacheInfo.currentCount = 0;
                        }

                        SaveCacheInfoDirectly();

                    }
                    catch (Exception e)
                    {
                        PluginLogger.E("exception: " + e.Message);
                    }

                    PluginLogger.I("release lock");

                }
            });
        }        

        /// <summary>
        /// Adds the stored entries to the existing hashDict and fills in the limits. It returns
        /// false when the file lacks the SAFE_END marker or when reading or parsing throws.
        /// </summary>
        private bool LoadCacheInfo()
        {
            PluginLogger.I("");
            try
            {
                string content = File.ReadAllText(cacheFilePath);
                
                if (content.EndsWith(SAFE_END))
                {
                    // remove end flag
                    content = content.TrimEnd(SAFE_END.ToCharArray());
                    // TrimEnd treats SAFE_END as a set of characters, not as a suffix. Trimming
                    // stops at the closing brace of the JSON because that brace is not in the set.
                    JObject json = JObject.Parse(content);
                    // parse hashDict
                    foreach (JToken element in json["hashDict"])
                    {
                        JProperty jp = (JProperty)element;
                        cacheInfo.hashDict.Add(jp.Name, jp.Value.ToString());
                    }

                    // A missing key yields null, int.Parse throws, and the catch below turns that
                    // into false.
                    cacheInfo.singleFileSizeLimit = int.Parse(json["singleFileSizeLimit"]?.ToString(), CultureInfo.InvariantCulture);
                    cacheInfo.totalFileSizeLimit = int.Parse(json["totalFileSizeLimit"]?.ToString(), CultureInfo.InvariantCulture);
                    cacheInfo.fileCountLimit = int.Parse(json["fileCountLimit"]?.ToString(), CultureInfo.InvariantCulture);
                    cacheInfo.currentCount = int.Parse(json["currentCount"]?.ToString(), CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (Exception e)
            {
                PluginLogger.E("LoadCacheInfo failed, exception = " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the file was too large and has been deleted, and false when it is
        /// kept.
        /// </summary>
        private bool CheckFileSize(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);
            PluginLogger.I("fi.Length = " + fi.Length);
            // Integer division truncates. With a 1024 KB limit, 1,049,599 bytes gives 1024 and is
            // kept, while 1,049,600 bytes gives 1025 and is deleted.
            if ((fi.Length / 1024) > cacheInfo.singleFileSizeLimit)
            {
                PluginLogger.I("filesize exceed limitation, delete");
                File.Delete(fileName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sums the sizes of the top-level files in the directory, including the CacheInfo.data
        /// record. One DeleteOldImages pass runs when the total is over the limit, and the size is
        /// not checked again afterwards. For example, 1,100,000 bytes gives 1074 KB, which exceeds
        /// a 1024 KB limit.
        /// </summary>
        private bool CheckDirectorySize()
        {
            PluginLogger.I("");
            DirectoryInfo di = new DirectoryInfo(cacheDirPath);

            long size = 0;
            foreach (FileInfo fi in di.GetFiles())
            {
                size += fi.Length;
            }

            if ((size / 1024) > cacheInfo.totalFileSizeLimit)
            {
                DeleteOldImages();
                return true;
            }

            return false;
        }

        private void DeleteOldImages()
        {
            PluginLogger.I("");
            int fileCount = cacheInfo.hashDict.Count;
            // Removes a fifth of the mapped images, at least one. For example, 23 entries give 4,
            // and 3 entries give 0, which is raised to 1.
            int deleteCount = fileCount / 5;
            if (deleteCount == 0)
            {
                deleteCount = 1;
            }

            PluginLogger.I("fileCount = " + fileCount + ", deleteCount = " + deleteCount);

            // Starts at the oldest slot and walks forward with wrap, skipping slots that have no
            // file. The loop ends once deleteCount files have been found or every slot was visited.
            int index = cacheInfo.currentCount;
            List<string> namesForDelete = new List<string>();
            while (deleteCount > 0)
            {
                PluginLogger.I("deleteCount = " + deleteCount + ",currentCount = " + index);
                string fileName = cacheDirPath + "//" + index + imagePostfix;
                if (File.Exists(fileName))
                {
                    PluginLogger.I("deletefile : " + fileName);
                    File.Delete(fileName);
                    // Slot numbers are recorded as strings so they compare directly with hashDict
                    // values.
                    namesForDelete.Add(index.ToString());
                    deleteCount--;
                }

                index++;
                if (index >= cacheInfo.fileCountLimit)
                {
                    index = 0;
                }
                if (index == cacheInfo.currentCount)
                {
                    break;
                }
            }

            // remove the deleted record in hashDict
            List<string> keysForDelete = new List<string>();
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (KeyValuePair<string, string> d in cacheInfo.hashDict)
            {
                if (namesForDelete.Contains(d.Value))
                {
                    keysForDelete.Add(d.Key);
                }
            }
            foreach (string k in keysForDelete)
            {
                cacheInfo.hashDict.Remove(k);
            }
        }        
    }
}
