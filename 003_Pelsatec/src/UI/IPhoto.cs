/*
 * Declares four read-write text properties for a photo record.
 */
namespace Pelsatec.UI
{
    public interface IPhoto
    {
        string Filename { get; set; }
        string Caption { get; set; }
        string By { get; set; }
        string From { get; set; }
    }
}
