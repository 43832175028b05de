// Vervanger van UIAutomationClient uit Windows' UI Automation, om het programma onder Mono
// (Linux) te laten draaien: Mono heeft geen UI Automation. Alleen wat het programma aanroept,
// met dezelfde namen, soorten en handtekeningen als in de echte assembly. Er is hier geen
// toegankelijkheidsboom: FocusedElement is altijd null.

using System.Windows.Automation.Text;

namespace System.Windows.Automation
{
#pragma warning disable CS0660, CS0661 // == en != zoals in het echte; Equals blijft die van object
    public sealed class AutomationElement
    {
        private AutomationElement() { }

        public static AutomationElement FocusedElement => null;

        public AutomationElementInformation Current => default;

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public static bool operator ==(AutomationElement left, AutomationElement right) => ReferenceEquals(left, right);
        public static bool operator !=(AutomationElement left, AutomationElement right) => !ReferenceEquals(left, right);

        public struct AutomationElementInformation
        {
            public ControlType ControlType => null;
            public string Name => "";
            public string AutomationId => "";
            public string HelpText => "";
            public string ClassName => "";
            public int NativeWindowHandle => 0;
        }
    }
#pragma warning restore CS0660, CS0661

    public class TextPattern
    {
        private TextPattern() { }

        // Het echte patroon-object kan hier niet gemaakt worden; er wordt toch nooit een element gevonden.
        public static readonly AutomationPattern Pattern = null;

        public TextPatternRange[] GetSelection() => new TextPatternRange[0];
    }
}

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        private TextPatternRange() { }

        public TextPatternRange Clone() => (TextPatternRange)MemberwiseClone();

        public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, TextPatternRange targetRange, TextPatternRangeEndpoint targetEndpoint) { }

        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count) => 0;

        public string GetText(int maxLength) => "";
    }
}
