/*
 * Keeps a process-wide map from a key to a cookie string and mirrors it in a file named "cookies"
 * in the application's isolated storage. The static constructor loads the file once, one
 * "key:value" entry per line, before any member is used. Set writes the whole map back through
 * Save whenever it adds or changes an entry. Get, Set and Remove take one shared lock object, and
 * Set calls Save while holding that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;

namespace Elravex.Net.Utils
{
    public class CookieStore
    {
        #region Constructor

        /// <summary>
        /// Runs once, before the class is first used. The empty catch swallows load errors, so a
        /// missing or unreadable file leaves the map either empty or holding only the entries read
        /// before the error.
        /// </summary>
        static CookieStore()
        {
            lock (_lockobj)
            {
                if (_cookieMapping == null)
                {
                    _cookieMapping = new Dictionary<string, string>();
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        IsolatedStorageFileStream fs = null;
                        try
                        {
                            if (store.FileExists("cookies"))
                            {
                                fs = store.OpenFile("cookies", FileMode.Open);
                                using (StreamReader sr = new StreamReader(fs))
                                {
                                    while (!sr.EndOfStream)
                                    {
                                        string line = sr.ReadLine();
                                        if (!String.IsNullOrEmpty(line))
                                        {
                                            // The split is at the first colon, so "sid:a=1:b"
                                            // gives key "sid" and value "a=1:b". A line with no
                                            // colon makes Substring throw on index -1, and the
                                            // catch ends loading at that line.
                                            int index = line.IndexOf(":");
                                            string url = line.Substring(0, index);
                                            string cookies = line.Substring(index + 1);
                                            // When a key appears on more than one line, the first
                                            // line read wins.
                                            if (!_cookieMapping.ContainsKey(url))
                                            {
                                                _cookieMapping.Add(url, cookies);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            if (fs != null)
                            {
                                fs.Close();
                                fs.Dispose();
                            }
                        }
                    }
                }
            }
        }

        #endregion Constructor

        #region API

        /// <summary>
        /// Returns the empty string both for a null key and for a key that is not stored, so
        /// callers can't tell either case from a stored empty value.
        /// </summary>
        public static string Get(string key)
        {
            if (key == null)
                return String.Empty;
            string cookies = String.Empty;
            lock (_lockobj)
            {
                if (_cookieMapping.ContainsKey(key))
                {
                    cookies = _cookieMapping[key];
                }
            }
            return cookies;
        }

        /// <summary>
        /// A null key is ignored. Only a new key or a changed value rewrites the file, so setting
        /// the same value twice saves only once.
        /// </summary>
        public static void Set(string key, string cookies)
        {
            if (key == null)
                return;
            lock (_lockobj)
            {
                if (_cookieMapping.ContainsKey(key))
                {
                    if (_cookieMapping[key] != cookies)
                    {
                        _cookieMapping[key] = cookies;
                        Save();
                    }
                }
                else
                {
                    _cookieMapping.Add(key, cookies);
                    Save();
                }
            }
        }

        /// <summary>
        /// Changes only the in-memory map and reports whether the key was present; the file
        /// reflects the removal only after a later Save.
        /// </summary>
        public static bool Remove(string key)
        {
            bool cookiesRemoved = false;
            if (key == null)
                return cookiesRemoved;
            lock (_lockobj)
            {
                if (_cookieMapping.ContainsKey(key))
                {
                    _cookieMapping.Remove(key);
                    cookiesRemoved = true;
                }
                return cookiesRemoved;
            }
        }

        #endregion API

        #region Implement

        /// <summary>
        /// CreateFile rewrites the file from scratch with one "key:value" line per entry; for
        /// example, key "a" with value "x=1" becomes "a:x=1". The empty catch swallows write
        /// errors.
        /// </summary>
        public static void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                IsolatedStorageFileStream fs = null;
                try
                {
                    fs = store.CreateFile("cookies");

                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        foreach (var pair in _cookieMapping)
                        {
                            string url = pair.Key;
                            string cookies = pair.Value;
                            if (cookies != null)
                            {
                                // Removing CR-LF pairs keeps each value on one line, which the
                                // line-by-line loader needs. A null value is written as "key:" and
                                // reloads as an empty string.
                                if (cookies.IndexOf("\r\n") > -1)
                                {
                                    cookies = cookies.Replace("\r\n", "");
                                }
                            }
                            sw.WriteLine(url + ":" + cookies);
                        }
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs.Dispose();
                    }
                }
            }
        }

        #endregion Implement

        #region Privates

        /// <summary>
        /// Created and filled by the static constructor and guarded by _lockobj in Get, Set and
        /// Remove.
        /// </summary>
        private static Dictionary<string, string> _cookieMapping;
        private static object _lockobj = new object();

        #endregion Privates
    }
}
