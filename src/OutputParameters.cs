/*
 * Reads the parsed --output-format value into an OutputParameters object through a binder that
 * keeps the Option instance from OutputOptions. Format holds the raw string; OutputWriter.Create
 * trims and lower-cases it.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.Net.NetworkInformation;

namespace RALROVO.ValvaFen.CmdTool
{
    public class OutputParameters
    {
        public string Format { get; set; }
    }

    public class OutputParametersBinder : BinderBase<OutputParameters>
    {
        private readonly Option<string> m_FormatOption;

        public OutputParametersBinder(
            Option<string> formatOption
            )
        {
            m_FormatOption = formatOption;
        }

        /// <summary>
        /// Format is "text" when the option is omitted.
        /// </summary>
        protected override OutputParameters GetBoundValue(BindingContext bindingContext) =>
            new OutputParameters
            {
                Format = bindingContext.ParseResult.GetValueForOption(m_FormatOption)
            };
    }
}
