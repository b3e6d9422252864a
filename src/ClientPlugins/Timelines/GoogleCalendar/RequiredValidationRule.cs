using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);
            // A null value is swapped for an empty string, so it fails with the required message
            // instead of throwing on ToString.
            if (value == null)
            {
                value = string.Empty;
            }

            // Only zero length fails, so a single space passes.
            if (value.ToString().Length <= 0)
            {
                result = new ValidationResult(false, "This field is required!");
            }

            return result;
        }
    }
}
