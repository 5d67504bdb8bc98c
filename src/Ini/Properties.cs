  using System;
  using System.Collections.Generic;
using System.IO;

namespace Ini
{
    public class Properties
    {
        private Dictionary<string,string> list;//Dictionary for fields and values
        private string filename;//Filename of the ini file

		//Filename in constructor to create a new ini file / open a existing one
        public Properties (string file) 
        {
            // Opening a file that does not exist creates it empty on disk.
            reload(file);
        }
        
        //Get a value from a field
        public string get(String field, string defValue)
        {
            // A key whose value is an empty string is still returned, not the default.
            if (get(field) != null)
                return get(field);
            else
                return defValue;
        }
        
        //Get a value from a field
        public string get(String field)
        {
            if(!list.ContainsKey(field))
            	return null;
            return list[field];
        }
        
        //Adding a field
        public void set(String field, object value)
        {
        	if(!list.ContainsKey(field))
        		list.Add(field, value.ToString());
        	else
        		list[field] = value.ToString();
        }
        
        //Writes the current file
        public void Save()
        {
        	Save(filename);
        }
        
        //Save to another file
        public void Save(String filename)
        {
            this.filename = filename;

            // Values that are empty or whitespace are left out when saving, so those keys are
            // dropped from the file.
            if (!File.Exists(filename)) File.Create(filename).Dispose();

            StreamWriter sav = new StreamWriter(filename);
            
            foreach (String prop in list.Keys)
            	if(!string.IsNullOrWhiteSpace(list[prop]))
                	sav.WriteLine(prop + "=" + list[prop]);

            sav.Close();
        }
        
        //Reload the current file
        public void reload()
        {
        	reload(filename);
        }

        //Reloads the file
        public void reload(String filename)
        {
            this.filename = filename;

            list = new Dictionary<string,string>();
			
            if (File.Exists(filename)) loadFromFile(filename);
            else File.Create(filename).Dispose();
        }

        //Loads the file
        private void loadFromFile(String file)
        {
        	foreach(String l in File.ReadAllLines(file))
            {
            	// Lines starting with ';', '#' or a single quote are comments; section headers and
            	// other lines without '=' are ignored, so keys from all sections share one
            	// namespace.
            	if(!string.IsNullOrEmpty(l) && !l.StartsWith(";") && !l.StartsWith("#") && !l.StartsWith("'") && l.Contains("=")) // Check if there is content in the line and it's not a comment
            	{
                    int index = l.IndexOf('=');
      				String prop = l.Substring(0,index).Trim(); // Get and trim everything before the first '='
      				String value = l.Substring(index+1).Trim(); // Get and trim everything after the first '='

      				// Strips one pair of matching outer quotes; a value that is just one quote
      				// character is left as is.
      				if(value.Length > 1 && (value.StartsWith("\"") && value.EndsWith("\"") || value.StartsWith("'") && value.EndsWith("'"))) // Remove quotes
        				value = value.Substring(1, value.Length - 2);

      				// On duplicate keys the first value wins; the exception from Add is swallowed.
      				try{ list.Add(prop, value); } catch { } // If there are two equal properties the first value is kept - So there is no crash
            	}
            }
        }
    }
}
