/*
 * One name:value pair parsed from a command-line argument and later written to the config.
 */
namespace CSInstaller
{
    public class SettingValue
    {
        public SettingValue(string n, string v)
        {
            Name = n;
            Value = v;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}
