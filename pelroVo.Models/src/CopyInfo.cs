/*
 * Plain holder of three strings tied to a presentation id, with no logic.
 */
namespace pelroVo.Models
{
    public class CopyInfo
    {
        public string mPresentation_Id { get; set; }
        public string mFichierOrigine { get; set; }
        public string mFichierDestination { get; set; }
    }
}
