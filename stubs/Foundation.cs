// A stand-in for the iOS SDK's Foundation bindings, which can't be had here: the members the library calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Foundation
{
    /// <summary>The base of the stand-in's objects.</summary>
    public class NSObject : IDisposable
    {
        static readonly object _mainThread = new object();

        /// <summary>Runs the action at once, under the one lock that plays the main thread (no run loop).</summary>
        public void BeginInvokeOnMainThread(Action action)
        {
            lock (_mainThread)
            {
                action();
            }
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>A string object.</summary>
    public class NSString : NSObject
    {
        readonly string _value;

        public NSString(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;

        public static implicit operator string(NSString value) => value?._value;
    }

    /// <summary>A read-only dictionary keyed by strings.</summary>
    public class NSDictionary : NSObject
    {
        readonly Dictionary<string, NSObject> _items;

        internal NSDictionary(Dictionary<string, NSObject> items)
        {
            _items = items;
        }

        public NSObject ObjectForKey(NSObject key) => _items.GetValueOrDefault(key.ToString());
    }

    /// <summary>An app's bundle: a folder whose Info.plist holds its settings.</summary>
    public class NSBundle : NSObject
    {
        readonly string _folder;

        NSBundle(string folder)
        {
            _folder = folder;
        }

        /// <summary>The running app's bundle; starts as the program's own folder.</summary>
        public static NSBundle MainBundle { get; set; } = FromPath(AppContext.BaseDirectory);

        public static NSBundle FromPath(string folder) => new NSBundle(folder);

        /// <summary>The key and string pairs of the Info.plist's dict; empty when there is no file.</summary>
        public NSDictionary InfoDictionary
        {
            get
            {
                Dictionary<string, NSObject> items = new Dictionary<string, NSObject>();
                string path = Path.Combine(_folder, "Info.plist");

                if (File.Exists(path))
                {
                    XElement[] entries = XDocument.Load(path).Root.Element("dict").Elements().ToArray();

                    for (int i = 0; i + 1 < entries.Length; i++)
                    {
                        if (entries[i].Name == "key" && entries[i + 1].Name == "string")
                        {
                            items[entries[i].Value] = new NSString(entries[i + 1].Value);
                        }
                    }
                }

                return new NSDictionary(items);
            }
        }
    }

    /// <summary>The arguments of an error event.</summary>
    public class NSErrorEventArgs : EventArgs
    {
    }
}
