/*
 * Carries no message or data; mainForm throws and catches it to abandon a step.
 */
using System;

namespace Sony.PelraVia.DWX.Updater
{
    /// <summary>
    /// アップデート処理の中断を示す例外。
    /// </summary>
    public class DWXUpdaterException : Exception
    {
        public DWXUpdaterException()
        {
        }
    }
}
