using System;
using System.Runtime.Serialization;
using Elravex.Utils.Extensions;

namespace Elravex.Model
{
    /// <summary>
    /// A theme: its name and the pictures shown as its example, behind the panorama and behind the
    /// other pages. Its JSON form (ToString) holds each text escaped as a URI data string;
    /// UnescapeString turns a read copy back.
    /// </summary>
    [DataContract]
    public class WallPaper
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "example")]
        public string ExampleImage { get; set; }

        [DataMember(Name = "panorama")]
        public string PanoramaImage { get; set; }

        [DataMember(Name = "subpage")]
        public string SubPageImage { get; set; }

        public void UnescapeString()
        {
            Name = Uri.UnescapeDataString(Name);
            ExampleImage = Uri.UnescapeDataString(ExampleImage);
            PanoramaImage = Uri.UnescapeDataString(PanoramaImage);
            SubPageImage = Uri.UnescapeDataString(SubPageImage);
        }

        public override string ToString()
        {
            return new WallPaper
            {
                Name = Uri.EscapeDataString(Name),
                ExampleImage = Uri.EscapeDataString(ExampleImage),
                PanoramaImage = Uri.EscapeDataString(PanoramaImage),
                SubPageImage = Uri.EscapeDataString(SubPageImage),
            }.SerializeToJsonString();
        }
    }
}
