/*
 * Holds fixed user-facing texts: a close confirmation, installation progress messages, and errors
 * or prompts about conflicting, incomplete or unsupported installations.
 */
namespace CSharpUtils.Globals
{
    /// <summary>
    /// Not declared public, so the class is internal to this assembly.
    /// </summary>
    class Strings
    {
        public static readonly string STR1 = "Are you sure you want to close the application?";
        public static readonly string STR2 = "Customer Plugin installed successfully.";
        public static readonly string STR3 = "Another installation process is currently active. Please close the application and try again.";
        /// <summary>
        /// STR4 through STR9 are worded as installation progress steps.
        /// </summary>
        public static readonly string STR4 = "Fetching environmental details...";
        public static readonly string STR5 = "Initializing app configurations...";
        public static readonly string STR6 = "Downloading necessary components...";
        public static readonly string STR7 = "Updating registry and creating desktop shortcut...";
        public static readonly string STR8 = "Creating scheduler task...";
        public static readonly string STR9 = "Finalizing setup...";
        /// <summary>
        /// STR10 and STR11 both concern an existing installation; only STR11 asks a question.
        /// </summary>
        public static readonly string STR10 = "Cannot proceed with installation as it was previously installed using a different type of installer. Please uninstall the existing version manually and try again...";
        public static readonly string STR11 = "Another version of Evdeza Assist Customer plugin is already installed on this device. Do you want to override this installation?";
        /// <summary>
        /// The escaped quotes put literal quotation marks around the file name in the shown text.
        /// </summary>
        public static readonly string STR12 = "The installation failed since the \"info.json\" file is missing from the installation directory. Please ensure that the \"info.json\" file is located in the same folder as the MSI installer before retrying the installation.";
        public static readonly string STR13 = "The EXE installer is only compatible with 64-bit operating systems. To install the customer plugin application on a 32-bit operating system, please use the MSI installer instead.";
    }
}
