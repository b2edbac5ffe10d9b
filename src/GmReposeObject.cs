/// <summary>
/// Carries a GM command name and its JSON result from the server.
/// </summary>
public class GmReposeObject {
    public string cmd { get; set; }
    public string json { get; set; }
}
