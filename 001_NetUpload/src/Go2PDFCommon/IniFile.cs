/*
 * Keeps an INI file in memory as an ordered list of sections, each holding an ordered list of
 * key/value pairs, so ReadFrom followed by WriteTo keeps the order but drops comments and blank
 * lines. Lookups scan linearly, compare section and key names ignoring case, and return the first
 * match. In strict mode, which is the default, a missing key throws; otherwise GetValue returns
 * null. SetValue updates a value in place, or appends a new key or a whole new section at the end.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Go2PDFCommon
{
	/// <summary>
	/// Approximativement compatible avec la gestion des fichiers INI de VB6.
	/// Il y a cependant des différences !
	/// 
	/// </summary>
	class IniFile
	{
        class KeyValue
        {
            public string key;
            public string val;

            public KeyValue(string k, string v)
            {
                key = k;
                val = v;
            }
        }

		class Section
		{
            public string Name;
            public List<KeyValue> valeurs;

            public Section(string n)
            {
                Name = n;
                valeurs = new List<KeyValue>();
            }
        }

        /// <summary>
        /// When true, GetValue throws on a missing key instead of returning null.
        /// </summary>
        bool _strict;

        List<Section> _sections;

        public IniFile()
        {
            _sections = new List<Section>();
            _strict = true;
        }

        public IniFile(bool strict)
        {
            _sections = new List<Section>();
            _strict = strict;
        }

        public void ReadFrom(Stream stream)
        {
            if (!stream.CanRead)
                throw new ArgumentException("Must give an input stream");

            // Previous content is discarded first; if parsing throws, the sections read so far
            // stay loaded.
            _sections.Clear();
            // The reader is never disposed, so the caller's stream stays open after ReadFrom.
            StreamReader sr = new StreamReader(stream, System.Text.Encoding.UTF8);
            Section section = null;

            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                // Lines are not trimmed: a leading space before ';' or '[' makes the line parse as
                // a key/value pair.
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    // comment or empty line: discard
                    continue;
                }
                else if (line.StartsWith("["))
                {
                    // new section
                    int closeBracing = line.LastIndexOf(']');
                    if(closeBracing < 0)
                        throw new Exception("invalid ini file");

                    // The text between the first character and the last ']' becomes the name, so
                    // "[Main] ;x" gives "Main".
                    string sectionName = line.Substring(1, closeBracing-1);
                    section = new Section(sectionName);
                    _sections.Add(section);
                }
                else
                {
                    // a value
                    int equal = line.IndexOf('=');
                    if(equal < 0)
                        throw new Exception("invalid ini file");

                    // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c". Spaces
                    // around '=' stay in the key and the value.
                    string key = line.Substring(0, equal);
                    string val = line.Substring(equal+1);
                    // A key line before any section header throws here, because section is still
                    // null.
                    section.valeurs.Add(new KeyValue(key, val));
                }
            }
        }

        public void WriteTo(Stream stream)
        {
            if(!stream.CanWrite)
                throw new ArgumentException("Must give an input stream");

            // Closing the writer at the end also closes the caller's stream.
            StreamWriter sw = new StreamWriter(stream);
            foreach (Section section in _sections)
            {
                sw.Write("["+section.Name+"]");
                sw.Write(Environment.NewLine);
                // Section names are also echoed to the console.
                Console.WriteLine("["+section.Name+"]");
                foreach (KeyValue kv in section.valeurs)
                {
                    sw.Write(kv.key);
                    sw.Write("=");
                    sw.WriteLine(kv.val);
                }
            }
            sw.Flush();
            sw.Close();
        }

        public string GetValue(string section, string key)
        {
            foreach (Section sec in _sections)
            {
                // Every section with a matching name is searched in order, so a key in a repeated
                // section is still found.
                if (string.Compare(sec.Name, section, true) == 0)
                {
                    foreach (KeyValue kv in sec.valeurs)
                    {
                        if (string.Compare(kv.key, key, true) == 0)
                            return kv.val;
                    }
                }
            }

            if (_strict)
                throw new Exception("clé '"+key+"' non trouvée dans la section '"+section+"'");
            else
                return null;
        }

        public void SetValue(string section, string key, string val)
        {
            // Only the first section with a matching name is updated or extended, even when the
            // name repeats.
            foreach (Section sec in _sections)
            {
                if (string.Compare(sec.Name, section, true) == 0)
                {
                    foreach (KeyValue kv in sec.valeurs)
                    {
                        if (string.Compare(kv.key, key, true) == 0)
                        {
                            kv.val = val;
                            return;
                        }
                    }

                    sec.valeurs.Add(new KeyValue(key, val));
                    return;
                }
            }
            
            // No section matched, so a new section holding just this pair is added at the end, and
            // WriteTo emits it last.
            Section new_sec = new Section(section);
            new_sec.valeurs.Add(new KeyValue(key, val));
            _sections.Add(new_sec);
        }

        public void SetValue(string section, string key, int val)
        {
            SetValue(section, key, val.ToString());
        }
	}
}
