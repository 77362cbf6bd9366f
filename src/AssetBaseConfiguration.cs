/*
 * Holds the shape of a list of configuration input fields. Each field has display text, an
 * optionality flag, a validation pattern, a current value and a nested one-string type wrapper.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Net.NetworkInformation;

namespace EvreNia
{
    public class AssetBaseConfiguration
    {
        public List<ConfigInput> Fields;
        public class ConfigInput
        {

            public string label { get; set; }
            public string name { get; set; }
            public bool optional { get; set; }
            public Type type { get; set; }

            public string validatorRegEx { get; set; }
            public string value { get; set; }
            public string hint { get; set; }

        }
        /// <summary>
        /// This nested Type hides System.Type inside AssetBaseConfiguration, so ConfigInput.type
        /// refers to this wrapper.
        /// </summary>
        public class Type
        {
            public string Value { get; set; }
            
           
        }
      
    }

   

}
