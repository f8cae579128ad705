/*
 * Collects static helpers: joining byte segments, raw deflate compression, reflection lookups of
 * types and subclasses across loaded assemblies, hex digests and HMACs, paths relative to the
 * executable, XML config reading, query-string building, list and random helpers, JSON number
 * lists, DNS lookup and AES string encryption. The only shared state is the cached executable path
 * and directory and one Random instance. FilePath and ConfigPath build on ExeDir, which builds on
 * ExePath; FileMD5 delegates to the byte-array MD5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using log4net.Core;
using Microsoft.CSharp.RuntimeBinder;

namespace Alvotia.EasySocket.Common
{
    public static class Util
    {
        public static Action<Action> SafeInvoke;
        /// <summary>
        /// Cached on the first read of ExePath and ExeDir; there is no lock, so concurrent first
        /// reads just compute the same value.
        /// </summary>
        private static string _exePath;
        private static string _exeDir;

        /// <summary>
        /// Sizes the buffer to the sum of all segment counts, then copies each segment in order;
        /// e.g. segments of 3 and 5 bytes give an 8-byte array with the second segment starting at
        /// index 3.
        /// </summary>
        public static byte[] ConvertToByteArray(IList<ArraySegment<byte>> list)
        {
            var sendBuffer = new byte[list.Sum(asb => asb.Count)];
            var index = 0;
            foreach (var item in list)
            {
                // A default ArraySegment has a null Array and zero Count, so skipping it leaves
                // the total size unchanged.
                if (item.Array != null)
                {
                    Buffer.BlockCopy(item.Array, item.Offset, sendBuffer, index, item.Count);
                    index += item.Count;
                }
            }
            return sendBuffer;
        }

        /// <summary>
        /// Returns def instead of throwing when the key is absent; a stored value equal to def
        /// cannot be told apart from a missing key.
        /// </summary>
        public static TV GetValueOrDefault<TK,TV>(this Dictionary<TK, TV> dict, TK key, TV def = default)
        {
            TV v;
            if (!dict.TryGetValue(key, out v))
                return def;
            return v;
        }

        /// <summary>
        /// Passes each pair in the dictionary's enumeration order; the action must not add or
        /// remove entries during the loop.
        /// </summary>
        public static void ForEach<TK, TV>(this IDictionary<TK, TV> dict, Action<TK, TV> action)
        {
            foreach (var kv in dict)
            {
                action(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Inflates raw deflate data, with no zlib or gzip header, from the given slice of buff and
        /// returns all decompressed bytes.
        /// </summary>
        public static byte[] DecompressBytes(byte[] buff,int offeset,int size)
        {
            using (var compressedStream = new MemoryStream(buff, offeset, size))
            using (var zipStream = new Ionic.Zlib.DeflateStream(compressedStream, Ionic.Zlib.CompressionMode.Decompress))
            {
                return ReadBytes(zipStream);
            }
        }

        public static byte[] CompressBytes(byte[] buff, int offeset, int size)
        {
            using (var outStream = new MemoryStream())
            using (var zipStream = new Ionic.Zlib.DeflateStream(outStream, Ionic.Zlib.CompressionMode.Compress, true))
            {
                zipStream.Write(buff, offeset, size);
                // Closing the deflate stream writes its final block; passing leaveOpen true at
                // construction keeps outStream usable so it can be rewound and read.
                zipStream.Close();
                // Rewinds so ReadBytes copies from the start; CopyTo reads from the current
                // position, which is at the end after writing.
                outStream.Seek(0, SeekOrigin.Begin);

                return ReadBytes(outStream);
            }
        }

        /// <summary>
        /// Needs a namespace-qualified name and returns the first match in the order assemblies are
        /// listed in the domain; a null or empty name gives null.
        /// </summary>
        public static Type GetType(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name);
                if (type != null)
                    return type;
            }
            return null;
        }

        public static string FileMD5(string fileName, bool lowercase = false)
        {
            // A missing file throws instead of returning a digest.
            if (!File.Exists(fileName))
                throw new Exception($"FileMD5() Exception, {fileName} is not exit");

            // FileShare.ReadWrite lets the file be hashed while another handle has it open for
            // writing; the file is read into memory before hashing.
            var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var file = new byte[fileStream.Length];
            fileStream.Read(file, 0, file.Length);
            var md5 = MD5(file, lowercase);
            fileStream.Close();
            return md5;
        }

        public static string HmacMd5(string text, string encryptKey, bool lowercase = false)
        {
            var k = Encoding.UTF8.GetBytes(encryptKey);
            var val = Encoding.UTF8.GetBytes(text);
            var ms = new HMACMD5(k);
            var arr = ms.ComputeHash(val);
            // BitConverter gives dash-separated uppercase pairs, e.g. bytes 0xAB 0x01 become
            // "AB-01", then "AB01" once the dashes are removed.
            var md5 = BitConverter.ToString(arr).Replace("-", "");
            if (lowercase)
                return md5.ToLower();
            return md5;
        }

        /// <summary>
        /// Same steps as HmacMd5 but with SHA-1, giving 40 hex characters instead of 32.
        /// </summary>
        public static string HmacSha1(string text, string encryptKey, bool lowercase = false)
        {
            var k = Encoding.UTF8.GetBytes(encryptKey);
            var val = Encoding.UTF8.GetBytes(text);
            var ms = new HMACSHA1(k);
            var arr = ms.ComputeHash(val);
            var md5 = BitConverter.ToString(arr).Replace("-", "");
            if (lowercase)
                md5 = md5.ToLower();
            return md5;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of text, so non-ASCII input gives the digest of its UTF-8 form;
        /// the output is 32 hex characters, uppercase unless lowercase is set.
        /// </summary>
        public static string MD5(string text, bool lowercase = false)
        {
            var md5 = System.Security.Cryptography.MD5.Create();
            var arr = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            var md5Pwd = BitConverter.ToString(arr).Replace("-", "");
            if (lowercase)
            {
                md5Pwd = md5Pwd.ToLower();
            }
            return md5Pwd;
        }

        /// <summary>
        /// Byte-array form used by FileMD5, with the same formatting as the string overload.
        /// </summary>
        public static string MD5(byte[] bytes, bool lowercase = false)
        {
            var md5 = System.Security.Cryptography.MD5.Create();
            var arr = md5.ComputeHash(bytes);
            var md5Pwd = BitConverter.ToString(arr).Replace("-", "");
            if (lowercase)
            {
                md5Pwd = md5Pwd.ToLower();
            }
            return md5Pwd;
        }

        /// <summary>
        /// Copies from the stream's current position to its end, so the caller must position the
        /// stream first.
        /// </summary>
        public static byte[] ReadBytes(this Stream s)
        {
            using (var o = new MemoryStream())
            {
                s.CopyTo(o);
                return o.ToArray();
            }
        }

        /// <summary>
        /// Collects classes, abstract ones included, that derive from parenType, but not parenType
        /// itself; IsSubclassOf does not follow interfaces, so passing an interface as parenType
        /// yields an empty list.
        /// </summary>
        public static List<Type> GetSubClasses(Type parenType, string assemblyName = null)
        {
            var list = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Any other failure for one assembly is swallowed so the scan continues with the
                // next assembly.
                try
                {
                    if(assemblyName!=null)
                    {
                        // Compared against the full display name, which includes version and
                        // culture, not against the short name.
                        if (assembly.FullName != assemblyName)
                            continue;
                    }
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (System.Reflection.ReflectionTypeLoadException e)
                    {
                        // The types that did load are still searched; the others are null.
                        types = e.Types;
                    }
                    foreach (var type in types)
                    {
                        if (type == null || !type.IsClass || !type.IsSubclassOf(parenType))
                            continue;
                        list.Add(type);
                    }
                }
                catch (Exception)
                {
                }
            }

            return list;
        }

        /// <summary>
        /// Tries the name as given, then with each namespace in list order; e.g. "Foo" with ["A.B",
        /// "C"] tries "Foo", then "A.B.Foo", then "C.Foo".
        /// </summary>
        public static Type GetType(string name, List<string> namespaces)
        {
            name = name.Trim();
            if (string.IsNullOrEmpty(name))
                return null;

            var type = GetType(name);
            if (type != null)
                return type;

            foreach (var ns in namespaces)
            {
                type = GetType(ns + '.' + name);
                if (type != null)
                    return type;
            }
            return null;
        }

        /// <summary>
        /// Checks a string-keyed dictionary first, then the public properties of an anonymous type;
        /// hasValue tells a found null apart from a missing field.
        /// </summary>
        public static object TryGetField(object obj, string field, out bool hasValue)
        {
            hasValue = false;
            object val = null;
            var dyn = obj as IDictionary<string, object>;
            if (dyn != null)
            {
                if (dyn.TryGetValue(field, out val))
                {
                    hasValue = true;
                }
            }
            // Runs whether or not the dictionary lookup succeeded; only objects whose type name
            // passes IsAnonymousType are read by property.
            var type = obj.GetType();
            if (IsAnonymousType(type))
            {
                var pro = type.GetProperty(field);
                if (pro != null)
                {
                    val = pro.GetValue(obj, null);
                    hasValue = true;
                }
            }
            return val;
        }

        /// <summary>
        /// Uses the dynamic indexer, so it works on anything indexable by string; a missing key, an
        /// object without such an indexer, or a value not convertible to T all return def.
        /// </summary>
        public static T TryGetField<T>(object obj, string field, T def = default)
        {
            try
            {
                return ((dynamic) obj)[field];
            }
            catch (Exception)
            {
                return def;
            }
        }

        /// <summary>
        /// Decides by the text of the type name only, so any type whose name contains either
        /// substring also counts.
        /// </summary>
        public static bool IsAnonymousType(Type t)
        {
            return t.Name.Contains("AnonymousType") || t.Name.Contains("AnonType");
        }

        /// <summary>
        /// 获取程序exe路径
        /// </summary>
        public static string ExePath
        {
            // GetEntryAssembly is null when no managed entry point started the process, and then
            // the assembly holding Util is used instead.
            get
            {
                if (_exePath == null)
                {
                    var assem = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
                    _exePath = assem.Location;
                }
                return _exePath;
            }
        }

        /// <summary>
        /// 获取程序目录
        /// </summary>
        public static string ExeDir
        {
            get
            {
                if (_exeDir == null)
                {
                    _exeDir = Path.GetDirectoryName(ExePath);
                }
                return _exeDir;
            }
        }

        /// <summary>
        /// 获取相对路径
        /// </summary>
        /// <param name="raw">相对于程序根目录的路径</param>
        /// <returns></returns>
        public static string FilePath(string raw)
        {
            // Path.Combine returns raw unchanged when it is already rooted, so absolute paths pass
            // through.
            return Path.Combine(ExeDir, raw);
        }

        /// <summary>
        /// 获取Config路径
        /// </summary>
        public static string ConfigPath
        {
            // Rebuilt on every read from the cached ExeDir.
            get { return FilePath("Config"); }
        }


        /// <summary>
        /// 获取xml element值
        /// </summary>
        public static int GetAttribute(this XElement element, string section, string atri, int defaultVal)
        {
            // A missing section or attribute gives defaultVal, but text that is present and not an
            // integer makes int.Parse throw.
            var sec = element.Element(section);
            if (sec == null)
                return defaultVal;
            var attrib = sec.Attribute(atri);
            if (attrib == null)
                return defaultVal;
            return int.Parse(attrib.Value);
        }

        /// <summary>
        /// 获取xml element值
        /// </summary>
        public static string GetAttribute(this XElement element, string section, string atri, string defaultVal)
        {
            var sec = element.Element(section);
            if (sec == null)
                return defaultVal;
            var attrib = sec.Attribute(atri);
            if (attrib == null)
                return defaultVal;
            return attrib.Value;
        }
        /// <summary>
        /// 获取xml element值
        /// </summary>
        public static string GetAttribute(this XElement element, string atri, string defaultVal)
        {
            var attrib = element.Attribute(atri);
            if (attrib == null)
                return defaultVal;
            return attrib.Value;
        }

        /// <summary>
        /// 获取xml section
        /// </summary>
        public static XElement GetSection(this XElement element, string section)
        {
            // Returns the first of several children with the same name; when there are none,
            // First's InvalidOperationException becomes an ArgumentException naming the section.
            var seces = element.Elements(section);
            try
            {
                return seces.First();
            }
            catch (InvalidOperationException)
            {
                throw new ArgumentException("Config section '" + section + "' no defined");
            }
        }

        /// <summary>
        /// Reads the whole file as text, then parses it; a missing file throws
        /// InvalidOperationException before any read.
        /// </summary>
        public static XElement LoadXmlFile(string xmlfile)
        {
            if (!File.Exists(xmlfile))
            {
                throw new InvalidOperationException("Xml file " + xmlfile + " no exists");
            }
            var xmlstr = File.ReadAllText(xmlfile);
            using (var reader = new StringReader(xmlstr))
            {
                return XElement.Load(reader);
            }
        }

        /// <summary>
        /// 获取xml config
        /// </summary>
        /// <param name="xmlfile"></param>
        /// <returns></returns>
        public static XElement LoadXmlConfig(string xmlfile)
        {
            // Same as LoadXmlFile except that the path is logged first.
            Log.GetLogger().InfoFormat("LoadXmlConfig {0}",xmlfile);
            if (!File.Exists(xmlfile))
            {
                throw new InvalidOperationException("Xml file " + xmlfile + " no exists");
            }
            var xmlstr = File.ReadAllText(xmlfile);
            using (var reader = new StringReader(xmlstr))
            {
                return XElement.Load(reader);
            }
        }



        /// <summary>
        /// Dictionary values are URL-encoded but keys are not. For an anonymous type, each property
        /// name is paired with its encoded value, e.g. new { a = "x y", b = 1 } gives a=x+y and b=1
        /// joined by &amp;. Any other object gives null.
        /// </summary>
        public static string FormatHttpQueries<TK,TV>(object o)
        {
            var list = new List<string>();
            var dic = o as IDictionary<TK, TV>;
            if (dic != null)
            {
                foreach (var kv in dic)
                {
                    list.Add($"{kv.Key.ToString()}={System.Web.HttpUtility.UrlEncode(kv.Value.ToString())}");
                }

                return string.Join("&", list.ToArray());
            }

            var type = o.GetType();
            if (IsAnonymousType(type))
            {
                var ss = type.GetProperties();
                var ar = ss.Select(x =>
                {
                    var s = x.GetValue(o, null).ToString();
                    s = System.Web.HttpUtility.UrlEncode(s);
                    return $"{x.Name}={s}";
                });
                return string.Join("&", ar.ToArray());
            }
            return null;
        }

        /// <summary>
        /// 格式化HTTP GET方法的参数
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static string FormatHttpQueries(object o)
        {
            // Only objects implementing IDictionary<string, object> take the dictionary path here;
            // other objects must be anonymous types to produce a result.
            return FormatHttpQueries<string,object>(o);            
        }

        /// <summary>
        /// 通过比较获取容器中排名相应位置的对象
        /// </summary>
        /// <param name="container"></param>
        /// <param name="v0"></param>
        /// <param name="func"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T GetRank<T, TV>(IEnumerable<T> container, TV v0, Func<T, TV> func) where TV : IComparable
        {
            // Walks the container in order and returns the last item whose key is not above v0,
            // stopping at the first key that is. For example, keys 10, 20, 30 with v0 = 25 give
            // the item with key 20, and v0 = 5 gives default(T). The container must be sorted
            // ascending by key for this to act as a rank lookup.
            T target = default(T);
            foreach (var v in container)
            {
                if (v0.CompareTo(func(v)) < 0)
                    return target;
                target = v;
            }
            return target;
        }

        /// <summary>
        /// 返回列表的第一个数字并移除
        /// </summary>
        /// <param name="list"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T Shift<T>(this List<T> list)
        {
            // An empty list returns default(T), which a caller cannot tell apart from a stored
            // default value.
            if (list.Any())
            {
                var v = list.First();
                list.RemoveAt(0);
                return v;
            }
            else return default(T);
        }

        /// <summary>
        /// One Random instance is shared by the shuffle and random-pick helpers and exposed by the
        /// Random property; it is seeded from the clock's ticks truncated to int.
        /// </summary>
        private static Random _random = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Fisher-Yates shuffle: each step swaps position n with a random index in 0..n, so every
        /// order is equally likely given the generator.
        /// </summary>
        public static void Shuffle<T>(this List<T> list)
        {
            var n = list.Count;
            while (n > 1)
            {
                n--;
                var k = _random.Next(n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        /// <summary>
        /// Drops items from the end; e.g. 5 items with limit 3 removes the last 2, and a list
        /// already within the limit is unchanged.
        /// </summary>
        public static void LimitTo<T>(this List<T> list, int limit)
        {
            var n = list.Count;
            if (n > limit)
            {
                list.RemoveRange(limit, n - limit);
            }
        }

        public static Random Random
        {
            get { return _random; }
        }

        public static T RandomItem<T>(this T[] array)
        {
            var n = array.Length;
            if (n == 0)
                return default(T);
            return array[_random.Next(n)];
        }

        /// <summary>
        /// With remove set, the picked item is also taken out of the list; an empty list gives
        /// default(T) either way.
        /// </summary>
        public static T RandomItem<T>(this List<T> list, bool remove = false)
        {
            var n = list.Count;
            if (n == 0)
                return default(T);

            var i = _random.Next(n);
            var v = list[i];
            if (remove)
                list.RemoveAt(i);
            return v;
        }

        /// <summary>
        /// The upper bound is excluded because NextDouble is below 1; e.g. (2, 4) gives values in
        /// [2, 4).
        /// </summary>
        public static double RandomRange(double minimum, double maximum)
        {
            return _random.NextDouble() * (maximum - minimum) + minimum;
        }

        /// <summary>
        /// Both bounds are included because Next(max - min + 1) ranges over 0..max - min; e.g. (1,
        /// 6) gives 1 to 6.
        /// </summary>
        public static int RandomIntRange(int minimum, int maximum)
        {
            return _random.Next(maximum - minimum + 1) + minimum;
        }

        /// <summary>
        /// For example, [1, 2, 3] becomes "[1,2,3]" and an empty list becomes "[]".
        /// </summary>
        public static string IntListToJsonString(List<int> list)
        {
            return $"[{string.Join(",", list)}]";
        }

        /// <summary>
        /// A null or empty string gives an empty list without parsing; each element of the parsed
        /// array is cast to long.
        /// </summary>
        public static List<long> ToLongList(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
                return new List<long>();

            var list = new List<long>();
            var json = new JSONObject(jsonStr);
            foreach (var item in json.list)
            {
                list.Add((long)item.n);
            }
            return list;
        }

        public static List<double> ToDoubleList(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
                return new List<double>();

            var list = new List<double>();
            var json = new JSONObject(jsonStr);
            foreach (var item in json.list)
            {
                list.Add(item.n);
            }
            return list;
        }

        /// <summary>
        /// A null or empty string gives an empty list; otherwise the string is parsed and passed to
        /// the JSONObject overload.
        /// </summary>
        public static List<int> ToIntList(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
                return new List<int>();

            var json = new JSONObject(jsonStr);
            return ToIntList(json);
        }

        public static List<int> ToIntList(JSONObject json)
        {
            var list = new List<int>();
            foreach (var item in json.list)
            {
                list.Add((int)item.n);
            }
            return list;
        }

        public static List<float> ToFloatList(JSONObject json)
        {
            var list = new List<float>();
            foreach (var item in json.list)
            {
                list.Add(item.f);
            }
            return list;
        }

        public static List<float> ToFloatList(string jsonStr)
        {
            if (string.IsNullOrEmpty(jsonStr))
                return new List<float>();

            var json = new JSONObject(jsonStr);
            return ToFloatList(json);
        }

        /// <summary>
        /// 获取host第一个符合此类型的IP
        /// host也可是IP的形式
        /// NOTE:默认使用本机的DNS解析，有可能本机解析不了，比如一些内网域名
        /// </summary>
        /// <param name="host"></param>
        /// <param name="family"></param>
        /// <returns></returns>
        public static System.Net.IPAddress DNS(string host,System.Net.Sockets.AddressFamily family = System.Net.Sockets.AddressFamily.InterNetwork)
        {
            // An unspecified family or a null host returns IPAddress.Any rather than null, while a
            // failed lookup or no address of the requested family returns null.
            if (family == System.Net.Sockets.AddressFamily.Unspecified)
            {
                return System.Net.IPAddress.Any;
            }
            if (host == null)
            {
                return System.Net.IPAddress.Any;
            }
            try
            {
                // GetHostAddresses returns an IP literal as it is, so host may be an address; the
                // first address of the requested family wins.
                var addresses = System.Net.Dns.GetHostAddresses(host);
                if (addresses != null)
                {
                    foreach (var dns in addresses)
                    {
                        if (dns.AddressFamily == family)
                        {
                            return dns;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }


        /// <summary>
        /// The key is the UTF-8 bytes of key, so it must encode to 16, 24 or 32 bytes or setting
        /// Key throws. ECB with PKCS7 uses no IV, so equal input and key always give equal Base64
        /// output. A null or empty str returns null.
        /// </summary>
        public static string AesEncrypt(string str, string key)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        //AES解密
        public static string AesDecrypt(string str, string key)
        {
            if (string.IsNullOrEmpty(str))
                return null;
            // Reverses AesEncrypt: decodes the Base64, decrypts with the same key and mode, then
            // reads the bytes as UTF-8.
            byte[] toEncryptArray = Convert.FromBase64String(str);

            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return Encoding.UTF8.GetString(resultArray);
        }
    }
}
