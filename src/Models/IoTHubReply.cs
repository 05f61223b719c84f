/*
 * Holds a single IoT hub URL string.
 */
namespace ConnectBA.Models
{
    public class IoTHubReply
    {
        public string IoTHubUrl { get; set; }
    }
}
