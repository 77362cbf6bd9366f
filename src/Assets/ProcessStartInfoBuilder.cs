/*
 * Builds the ProcessStartInfo that SystemProcess reads each time it runs. The fluent setters
 * change one shared instance, while BuildHelpMode and BuildDefaultMode replace that instance with
 * a preset for a single help or default-config run. SystemProcess calls Build when it starts, so
 * whatever the builder holds at that moment is what runs.
 */
using System.Diagnostics;
//builder for the ProcessStartInfo
//this call is for running a normal executable that doesn't have in the same process
namespace EvreNia.Assets
{
    public class ProcessStartInfoBuilder
    {
        /// <summary>
        /// Build hands out this very object, so a later With call also changes any ProcessStartInfo
        /// that was already returned.
        /// </summary>
        private ProcessStartInfo _startInfo;

        public ProcessStartInfoBuilder()
        {
            _startInfo = new ProcessStartInfo();
        }

        public ProcessStartInfoBuilder WithFileName(string fileName)
        {
            _startInfo.FileName = fileName;
            return this;
        }

        public ProcessStartInfoBuilder WithArguments(string arguments)
        {
            _startInfo.Arguments = arguments;
            return this;
        }

        public ProcessStartInfoBuilder WithShellExecute(bool useShellExecute)
        {
            _startInfo.UseShellExecute = useShellExecute;
            return this;
        }

        public ProcessStartInfoBuilder WithCreateNoWindow(bool createNoWindow)
        {
            _startInfo.CreateNoWindow = createNoWindow;
            return this;
        }

        public ProcessStartInfoBuilder WithRedirectStandardOutput(bool redirectStandardOutput)
        {
            _startInfo.RedirectStandardOutput = redirectStandardOutput;
            return this;
        }

        public ProcessStartInfoBuilder WithRedirectStandardError(bool redirectStandardError)
        {
            _startInfo.RedirectStandardError = redirectStandardError;
            return this;
        }

        public ProcessStartInfo Build()
        {
            return _startInfo;
        }

        public ProcessStartInfo BuildHelpMode(ProcessStartInfo baseProcess)
        {
            // Replacing _startInfo makes the next Build return this help preset until PrepareRun's
            // setters overwrite its fields. Path.Combine joins the base's WorkingDirectory and
            // FileName, e.g. "tools" and "app.exe" give "tools/app.exe" on Linux; an empty
            // WorkingDirectory leaves FileName as it is.
            _startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(baseProcess.WorkingDirectory, baseProcess.FileName),
                Arguments = "-h",  // Arguments to display help
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return _startInfo;
        }

        public ProcessStartInfo BuildDefaultMode(ProcessStartInfo baseProcess)
        {
            // Same preset as the help mode except for the -dc argument, and it replaces the
            // builder's state in the same way.
            _startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(baseProcess.WorkingDirectory, baseProcess.FileName),
                Arguments = "-dc",  // Arguments to print the default config
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return _startInfo;
        }
    }   
}
