using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using LPRCore;
using LPRCore.Properties;

namespace SimulatorTests
{
    /// <summary>
    /// A module with the pins a simulator's items reach: logs each item as its XML (images
    /// shown by size and format) and each trigger with its arguments.
    /// </summary>
    public class ItemProbe : Module
    {
        protected override IEnumerable<KeyValuePair<string, InputPin>> GetInputPins()
        {
            yield return new KeyValuePair<string, InputPin>("Plates", new InputPin((Action<IDableObject>)(item => Log(Describe(item)))));
            yield return new KeyValuePair<string, InputPin>("Trigger", new InputPin((Action<bool, string, int>)((on, c, speed) => Log("Trigger " + on + "," + c + "," + speed))));
        }

        /// <summary>
        /// The item's XML, each ImageData replaced by its length and, if it decodes, its format and size.
        /// </summary>
        public static string Describe(IDableObject item)
        {
            var text = new StringWriter();
            new XmlSerializer(item.GetType()).Serialize(text, item);
            var xml = XDocument.Parse(text.ToString());
            foreach (var e in xml.Descendants().Where(e => e.Name.LocalName == "ImageData").ToList())
            {
                e.Value = Image(Convert.FromBase64String(e.Value));
            }
            return xml.Root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// "n bytes", followed by "jpeg WxH" when the bytes are a JPEG image.
        /// </summary>
        public static string Image(byte[] data)
        {
            try
            {
                using (var b = new Bitmap(new MemoryStream(data)))
                {
                    return data.Length + " bytes " + (b.RawFormat.Equals(ImageFormat.Jpeg) ? "jpeg" : b.RawFormat.ToString()) + " " + b.Width + "x" + b.Height;
                }
            }
            catch (ArgumentException)
            {
                return data.Length + " bytes";
            }
        }
    }
}
