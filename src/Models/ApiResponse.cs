namespace BackEndTemplate.Models
{
    /// <summary>
    /// The envelope that every service job answers with.
    /// </summary>
    public class ApiResponse
    {
        public Status statusCode { get; set; }
        public string message { get; set; }
        public object output { get; set; }
    }
}
