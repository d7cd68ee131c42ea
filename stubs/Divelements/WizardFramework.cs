// Stand-in for Divelements WizardFramework, the commercial wizard library of the first-run setup
// (not in the tree): only the licence call that the tray program makes at its start. It makes no
// key and unlocks nothing.
namespace Divelements.WizardFramework
{
    public class Wizard
    {
        public static void ActivateProduct(string licenseKey)
        {
        }
    }
}
