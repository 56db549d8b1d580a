namespace domain.files
{
    /// <summary>
    /// Plantilla de carga masiva
    /// </summary>
    public class MasiveResult
    {
        public string nameFile { get; set; }
        public byte[] content { get; set; }
        public long length { get; set; }
    }
}
