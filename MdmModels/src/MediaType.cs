/*
 * Lowercase media kinds; image is zero, so it is the default.
 */
namespace Mdm.Models
{
    public enum MediaType {image, video}
}
