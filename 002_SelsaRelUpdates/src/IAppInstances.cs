/*
 * Declares a one-method interface that reports how many other windows are open.
 */
namespace SelsaRel.Updates;

internal interface IAppInstances
{
    int CountOtherWindows();
}
