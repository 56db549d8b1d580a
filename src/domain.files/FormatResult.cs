namespace domain.files
{
    /// <summary>
    /// Formato dinamico: html, pdf o archivo guardado
    /// </summary>
    public class FormatResult
    {
        public long id_archivo { get; set; }
        public string nombre_archivo { get; set; }
        public string html { get; set; }
        public byte[] content { get; set; }
    }
}
