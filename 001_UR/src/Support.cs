/*
 * Data models for the help center and player support: FAQ entries with shortcuts, FAQ sections,
 * request categories, contact settings, support requests with their messages and attachments, and
 * assistant replies. Each type is filled from server Data through SetData in its constructor. The
 * types holding lists override SetSpecificData to build typed children, replacing the default
 * empty list only when the value really is a list. A FAQ section refers to its questions by id, so
 * sections are matched to SupportFAQQuestion entries through those ids.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// A shortcut attached to a help-center answer.
public class SupportShortcut : ServerObject
{
	private string action; private string label; private string url;
	public string Action { get { return action; } }
	public string Label { get { return label; } }
	public string URL { get { return url; } }
	public SupportShortcut(Data data) { SetData(data); }
}

// Help-center FAQ entry.
public class SupportFAQQuestion : ServerObject
{
	private int id; private string layer; private string title; private string answer; private string url;
	/// <summary>
	/// Starts empty; SetSpecificData below replaces it only when the value is a list.
	/// </summary>
	private List<SupportShortcut> shortcuts = new List<SupportShortcut>();
	public int ID { get { return id; } }
	public string Layer { get { return layer; } }
	public string Title { get { return title; } }
	public string Answer { get { return answer; } }
	public string URL { get { return url; } }
	public List<SupportShortcut> Shortcuts { get { return shortcuts; } }
	public SupportFAQQuestion(Data data) { SetData(data); }
	protected override void SetSpecificData(string key, object value)
	{
		// Each element becomes a SupportShortcut built from its own Data; a null or non-list value
		// leaves the current list unchanged.
		if (key.Equals("shortcuts", StringComparison.OrdinalIgnoreCase)) { List<object> list = value as List<object>; if (list != null) { shortcuts = new List<SupportShortcut>(); foreach (object v in list) shortcuts.Add(new SupportShortcut(new Data(v))); } return; }
	}
}

// A help-center section; questionIds reference FAQ question ids.
public class SupportFAQSection : ServerObject
{
	private string key; private string layer; private string label;
	/// <summary>
	/// Starts empty; replaced only when the questionIds value is a list.
	/// </summary>
	private List<int> questionIds = new List<int>();
	public string Key { get { return key; } }
	public string Layer { get { return layer; } }
	public string Label { get { return label; } }
	public List<int> QuestionIDs { get { return questionIds; } }
	public SupportFAQSection(Data data) { SetData(data); }
	protected override void SetSpecificData(string k, object value)
	{
		// Each id goes through Convert.ToInt32, so other numeric types are accepted, e.g. a long
		// 12 becomes 12; a null or non-list value keeps the current list.
		if (k.Equals("questionIds", StringComparison.OrdinalIgnoreCase)) { List<object> list = value as List<object>; if (list != null) { questionIds = new List<int>(); foreach (object v in list) questionIds.Add(Convert.ToInt32(v)); } return; }
	}
}

// A request category.
public class SupportIntent : ServerObject
{
	private int id; private string label; private string hint;
	public int ID { get { return id; } }
	public string Label { get { return label; } }
	public string Hint { get { return hint; } }
	public SupportIntent(Data data) { SetData(data); }
}

// Contact availability + limits
public class SupportConfig : ServerObject
{
	/// <summary>
	/// Flags for whether the assistant is offered and whether new requests may be opened, plus
	/// texts to show about contact availability.
	/// </summary>
	private bool assistant; private bool requests; private string notice; private string incidentMessage;
	private int openRequestsCap; private int messageMaxChars; private int requestMaxChars; private int maxAttachments;
	private List<SupportIntent> intents = new List<SupportIntent>();
	public bool HasAssistant { get { return assistant; } }
	public bool CanOpenRequests { get { return requests; } }
	public string Notice { get { return notice; } }
	public string IncidentMessage { get { return incidentMessage; } }
	public int OpenRequestsCap { get { return openRequestsCap; } }
	/// <summary>
	/// A zero or negative server limit falls back to 2000 characters; e.g. 0 gives 2000, while 500
	/// gives 500.
	/// </summary>
	public int MessageMaxChars { get { return messageMaxChars > 0 ? messageMaxChars : 2000; } }
	/// <summary>
	/// Same rule with a 4000-character fallback for requests.
	/// </summary>
	public int RequestMaxChars { get { return requestMaxChars > 0 ? requestMaxChars : 4000; } }
	/// <summary>
	/// Unlike the character limits, this and OpenRequestsCap have no fallback, so an unset value
	/// reads as 0.
	/// </summary>
	public int MaxAttachments { get { return maxAttachments; } }
	public List<SupportIntent> Intents { get { return intents; } }
	public SupportConfig(Data data) { SetData(data); }
	protected override void SetSpecificData(string key, object value)
	{
		// Each element becomes a SupportIntent; a null or non-list value keeps the current list.
		if (key.Equals("intents", StringComparison.OrdinalIgnoreCase)) { List<object> il = value as List<object>; if (il != null) { intents = new List<SupportIntent>(); foreach (object o in il) intents.Add(new SupportIntent(new Data(o))); } return; }
	}
}

// A support request with its case number.
public class SupportRequest : ServerObject
{
	private int id; private string reference; private int intent; private string intentLabel;
	/// <summary>
	/// UpdatedAt is a raw long from the server; its unit is not interpreted here.
	/// </summary>
	private string statusLabel; private bool isOpen; private bool awaitingStaff; private long updatedAt;
	public int ID { get { return id; } }
	public string Reference { get { return reference; } }
	public int Intent { get { return intent; } }
	public string IntentLabel { get { return intentLabel; } }
	public string StatusLabel { get { return statusLabel; } }
	public bool IsOpen { get { return isOpen; } }
	public bool AwaitingStaff { get { return awaitingStaff; } }
	public long UpdatedAt { get { return updatedAt; } }
	public SupportRequest(Data data) { SetData(data); }
}

// One message of a case's conversation.
public class SupportRequestMessage : ServerObject
{
	private bool fromPlayer; private string body; private long createdAt;
	public bool FromPlayer { get { return fromPlayer; } }
	public string Body { get { return body; } }
	public long CreatedAt { get { return createdAt; } }
	public SupportRequestMessage(Data data) { SetData(data); }
}

// An attachment on an incoming message.
public class SupportAttachment : ServerObject
{
	private string name; private string url; private long sizeBytes;
	public string Name { get { return name; } }
	public string URL { get { return url; } }
	public long SizeBytes { get { return sizeBytes; } }
	public SupportAttachment(Data data) { SetData(data); }
}

// An in-game assistant turn: the reply to render and whether it escalated.
public class SupportAssistantReply : ServerObject
{
	/// <summary>
	/// Escalate and SuggestEscalate are separate flags; EscalateSummary accompanies a reply that
	/// escalated.
	/// </summary>
	private string reply; private bool escalate; private string escalateSummary; private bool degraded;
	private int conversationId; private bool suggestEscalate;
	public string Reply { get { return reply; } }
	public bool Escalate { get { return escalate; } }
	public string EscalateSummary { get { return escalateSummary; } }
	public bool Degraded { get { return degraded; } }
	public int ConversationID { get { return conversationId; } }
	public bool SuggestEscalate { get { return suggestEscalate; } }
	public SupportAssistantReply(Data data) { SetData(data); }
}
