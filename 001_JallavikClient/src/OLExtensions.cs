/*
 * Sets a named user property on an Outlook item, adding it with text or number type when missing,
 * then assigning the value; journal items accept strings and ints, task items only strings.
 */
using Microsoft.Office.Interop.Outlook;

public static class OLExtensions
{
    public static void SetUserProperty(this JournalItem item, string property, string value)
    {
        // Find returns null for an unknown name, which triggers the Add.
        UserProperty up = item.UserProperties.Find(property);
        if (up == null)
        {
            up = item.UserProperties.Add(property, OlUserPropertyType.olText);
        }
        up.Value = value;
    }
    public static void SetUserProperty(this JournalItem item, string property, int value)
    {
        UserProperty up = item.UserProperties.Find(property);
        if (up == null)
        {
            up = item.UserProperties.Add(property, OlUserPropertyType.olNumber);
        }
        up.Value = value;
    }
    public static void SetUserProperty(this TaskItem item, string property, string value)
    {
        UserProperty up = item.UserProperties.Find(property);
        if (up == null)
        {
            up = item.UserProperties.Add(property, OlUserPropertyType.olText);
        }
        up.Value = value;
    }
}
