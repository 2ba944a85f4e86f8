/*
 * Holds the four identifiers that describe one stored blob: a global blob id string, document and
 * content ids, and a signature-info file name; the constructor sets all four and each stays
 * mutable.
 */
namespace EDocConvert
{
    [System.Diagnostics.DebuggerDisplayAttribute("global_blob_id = {global_blob_id}, document_id = {document_id}, content_id = {content_id}, siginfo_filename = {siginfo_filename}")]
    public class BlobData

    {
        public BlobData(string global_blob_id, int document_id, int content_id, string siginfo_filename)
        {
            this.global_blob_id = global_blob_id;
            this.document_id = document_id;
            this.content_id = content_id;
            this.siginfo_filename = siginfo_filename;
        }
        public string global_blob_id { get; set; }
        public int document_id { get; set; }
        public int content_id { get; set; }
        public string siginfo_filename { get; set; }
    }
}
