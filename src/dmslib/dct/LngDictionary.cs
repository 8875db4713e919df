using System;
using System.Collections;
using System.Windows;

namespace dct
{
    /// <summary>
    /// Translates the program's texts from the language dictionary of the chosen language (dct/*.xaml).
    /// </summary>
    public class LngDictionary
    {
        private const string DEFAULT_LANGUAGE = "en-GB";
        private IDictionary resources;
        public string inFiveCHarLanguage = DEFAULT_LANGUAGE;

        public LngDictionary(IDictionary resources)
        {
            this.resources = resources;
        }

        /// <summary>
        /// The text of the key in the language; the key itself where the language lacks it.
        /// </summary>
        public string Translate(string key)
        {
            if (key != null && resources != null && resources.Contains(key) && resources[key] is string text)
                return text;
            return key;
        }

        /// <summary>
        /// Loads the language's dictionary (en-GB where there is none) and translates from it from now on.
        /// </summary>
        public ResourceDictionary SetLanguage(string language)
        {
            ResourceDictionary dictionary;
            try
            {
                dictionary = new ResourceDictionary { Source = new Uri("pack://application:,,,/dmslib;component/dct/" + language + ".xaml") };
                inFiveCHarLanguage = language;
            }
            catch
            {
                dictionary = new ResourceDictionary { Source = new Uri("pack://application:,,,/dmslib;component/dct/" + DEFAULT_LANGUAGE + ".xaml") };
                inFiveCHarLanguage = DEFAULT_LANGUAGE;
            }
            resources = dictionary;
            return dictionary;
        }
    }
}
