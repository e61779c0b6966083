/*
 * Holds the latest app version that ApiManager reads from the appversion endpoint.
 */
namespace SolnoVan.Dtos
{
    public class AppVersionDto
    {
        public decimal Version { get; set; }
    }
}
