namespace domain.files
{
    /// <summary>
    /// Archivo guardado o leido
    /// </summary>
    public class FileResult
    {
        public long idFile { get; set; }
        public string nameFile { get; set; }
        public byte[] content { get; set; }
        public long length { get; set; }
    }
}
