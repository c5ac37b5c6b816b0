/*
 * Static status shared by the form, its worker thread and tests.
 */
namespace SkillTracker
{
    public static class Module1
    {
        public static int iCntEvent;
        public static int iMsgSel;
        public static int iConnSel;
    }
}
