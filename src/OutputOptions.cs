/*
 * Adds the --output-format option, which defaults to "text", and returns a binder that holds that
 * same Option so the chosen format can be read after parsing.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;

namespace RALROVO.ValvaFen.CmdTool
{
    public class OutputOptions
    {
        public static OutputParametersBinder AddOutputOptions(Command command)
        {
            var formatOption = new Option<string>(
                aliases: new[] { "--output-format", "-o" },
                getDefaultValue: () => "text",
                description: "Output Format (i.e.: text, json, json-indented)");

            command.AddOption(formatOption);

            return new OutputParametersBinder(
                formatOption
            );
        }
    }
}
