namespace MiniReader.Entities.Center
{
    /// <summary>
    /// Represents an empty response.
    /// </summary>
    public class EmptyResponse
    {
    }
}
