public class MessageTacticalNotification : Message {
	public string type;
	public string param1;
	public string param2;
	public int contextID;

	/**
	 * just a helper id so we can track the messages from
	 * the UI:s perspective
	 */
    public int id;
	
	/// <summary>
	/// The id starts at -1 and contextID defaults to -1; the constructor never assigns the id
	/// another value.
	/// </summary>
	public MessageTacticalNotification(string type, string param1, string param2 = "", int contextID = - 1): base("MessageTacticalNotification", null){
		this.type = type;
		this.param1 = param1;
		this.param2 = param2;
		this.contextID = contextID;
        this.id = -1;
	}	
}
