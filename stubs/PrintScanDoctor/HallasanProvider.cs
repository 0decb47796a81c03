/*
 * STAND-IN for the engine's print-driver provider (outside code). GetUPB answers the PROPERTY
 * values of the QUEUE in the request's XML shape; SetUPB stores them. Values are kept per queue in
 * upb.json in the stand-in folder (StubHome).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Newtonsoft.Json;
using Stubs;

namespace Hp.PrintScanDoctor.FunctionProvider
{
    public class HallasanProvider
    {
        public string RunCommand(string command, string xml)
        {
            var request = XElement.Parse(xml);
            var queue = request.Element("QUEUE").Value.Trim();
            var file = StubHome.PathOf("upb.json");
            var store = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file)) : new Dictionary<string, Dictionary<string, string>>();
            if (!store.TryGetValue(queue, out var values)) values = store[queue] = new Dictionary<string, string>();
            foreach (var property in request.Element("PROPERTIES").Elements("PROPERTY"))
            {
                var name = property.Attribute("name").Value;
                if (command == "SetUPB") values[name] = property.Value;
                else if (command == "GetUPB") property.Value = values.TryGetValue(name, out var value) ? value : "";
                else throw new ArgumentException("Unknown command " + command);
            }
            if (command == "SetUPB") File.WriteAllText(file, JsonConvert.SerializeObject(store, Formatting.Indented));
            return request.ToString();
        }
    }
}
