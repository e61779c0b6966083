/*
 * One entry of the firmwares JSON list; Json.NET fills each property from the key of the same
 * name.
 */
namespace SolnoVan.Dtos
{
    public class FirmwareDto
    {
        public decimal Version { get; set; }
        public string Name { get; set; }
        public bool Relese { get; set; }
        public string Link { get; set; }
    }
}
