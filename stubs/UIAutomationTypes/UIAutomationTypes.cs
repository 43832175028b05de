// Vervanger van UIAutomationTypes uit Windows' UI Automation, om het programma onder Mono
// (Linux) te laten draaien: Mono heeft geen UI Automation. Alleen wat het programma aanroept,
// met dezelfde namen, soorten en handtekeningen als in de echte assembly.

namespace System.Windows.Automation
{
    public class ControlType
    {
        private ControlType() { }

        public static readonly ControlType Button = new ControlType();
        public static readonly ControlType CheckBox = new ControlType();
        public static readonly ControlType ComboBox = new ControlType();
        public static readonly ControlType Edit = new ControlType();
        public static readonly ControlType ListItem = new ControlType();
        public static readonly ControlType List = new ControlType();
        public static readonly ControlType MenuItem = new ControlType();
        public static readonly ControlType RadioButton = new ControlType();
        public static readonly ControlType TabItem = new ControlType();
        public static readonly ControlType Tree = new ControlType();
        public static readonly ControlType TreeItem = new ControlType();
    }

    public class AutomationPattern
    {
        private AutomationPattern() { }
    }
}

namespace System.Windows.Automation.Text
{
    public enum TextPatternRangeEndpoint { Start = 0, End = 1 }

    public enum TextUnit { Character = 0 }
}
