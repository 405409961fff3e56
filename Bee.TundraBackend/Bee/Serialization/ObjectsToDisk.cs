/*
 * Moves typed objects to and from a JSON file keyed by each type's full name. ObjectsToDisk
 * collects objects through Add, and Write serializes the whole dictionary and blocks further
 * additions. ObjectsFromDisk loads the same map of raw JSON from a file or a string and parses an
 * entry into the requested type only when Get or TryGet asks for it. Because keys are full type
 * names, a file holds at most one object per type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NiceIO;
using TinyJson;

namespace Bee.Serialization
{
    public sealed class ObjectsToDisk : IEnumerable
    {
        private readonly Dictionary<string, object> m_Data = new Dictionary<string, object>();

        public bool DidWrite { get; private set; }

        public void Add<T>(T data)
        {
            if (DidWrite)
                throw new ArgumentException("Cannot add data when the data is already written to disk");
            Add(typeof(T), data);
        }

        public void Add(Type type, object data)
        {
            if (DidWrite)
                throw new ArgumentException("Cannot add data when the data is already written to disk");

            // Adding a second object whose type has the same full name makes Dictionary.Add throw
            // ArgumentException.
            m_Data.Add(type.FullName, data);
        }

        public void Write(string path)
        {
            // Set before any file work, so Add is refused after Write even when the file is left
            // unchanged or the write throws.
            DidWrite = true;
            NPath npath = path;
            var json = Json;

            // Identical content is not rewritten, so the file's modification time stays as it was.
            bool different = !npath.FileExists() || npath.ReadAllText() != json;

            if (!different)
                return;

            DateTime? lastWrite = null;

            if (npath.FileExists())
                lastWrite = npath.GetLastWriteTimeUtc();

            npath.WriteAllText(json);
            // If the rewrite left the modification time equal to the old one, the time is moved
            // into the past so it still differs from the previous value.
            if (lastWrite.HasValue && (npath.GetLastWriteTimeUtc() == lastWrite.Value))
            {
                npath.SetLastWriteTimeUtc(DateTime.Now - TimeSpan.FromMinutes(12345L));
            }
        }

        // expose Json so unittests can assert on it
        internal string Json { get { return JSONWriter.ToJson(m_Data); } }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException("This object is not really enumerable, we just pretend like it is so we can use collection intializer syntax for our .Add() calls");
        }
    }
    public sealed class ObjectsFromDisk
    {
        private readonly NPath _inputDataFile;
        private Dictionary<string, JSONParser.RawJsonData> _storage { get; set; } = new Dictionary<string, JSONParser.RawJsonData>();

        private ObjectsFromDisk()
        {
        }

        internal ObjectsFromDisk(NPath inputDataFile)
        {
            _inputDataFile = inputDataFile;

            if (inputDataFile != null && inputDataFile.FileExists())
            {
                // A file whose contents parse to null fails here, at construction, instead of at a
                // later lookup.
                _storage = JSONParser.FromJson<Dictionary<string, JSONParser.RawJsonData>>(inputDataFile.ReadAllText());
                if (_storage == null)
                    throw new ArgumentException($"The contents of {inputDataFile} could not be parsed");
            }
        }

        public ObjectsFromDisk(string inputDataFile) : this(inputDataFile?.ToNPath())
        {
        }

        public static ObjectsFromDisk FromString(string payload)
        {
            return new ObjectsFromDisk()
            {
                _storage = JSONParser.FromJson<Dictionary<string, JSONParser.RawJsonData>>(payload)
            };
        }
        
        public T Get<T>()
        {
            return (T) Get(typeof(T));
        }

        public bool TryGet<T>(out T result)
        {
            if (TryGet(typeof(T), out var intermediate))
            {
                result = (T) intermediate;
                return true;
            }

            result = default(T);
            return false;
        }

        public bool TryGet(Type type, out object result)
        {
            if (_storage == null)
            {
                // Reached when FromString got a payload that parsed to null; with no input file
                // the store becomes empty and every lookup then fails.
                _storage = _inputDataFile != null ? JSONParser.FromJson<Dictionary<string, JSONParser.RawJsonData>>(_inputDataFile.ReadAllText()) : new Dictionary<string, JSONParser.RawJsonData>();
            }

            if (_storage.TryGetValue(type.FullName, out var raw))
            {
                // The raw entry is parsed again on every call, and the result is not cached.
                result = JSONParser.FromJson(raw.data, type);
                return true;
            }

            result = null;
            return false;
        }

        public object Get(Type type)
        {
            if (TryGet(type, out var result))
                return result;

            throw new KeyNotFoundException(type.FullName);
        }
    }
}
