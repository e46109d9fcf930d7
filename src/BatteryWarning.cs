/*
 * Rate-limits a low-battery warning. Due fires while powered charge is in (0, 0.1], at most once
 * per 5 seconds, and resets when charge leaves that band.
 */
namespace UtilityDrone
{
internal sealed class BatteryWarning
{
    bool wasLow;
    double next;
    internal static bool Low(bool powered,float charge)=>powered && Rules.Finite(charge) && charge>0 && charge<=0.1f;
    internal bool Due(bool powered,float charge,double now)
    {
        if(!Low(powered,charge)){Reset();return false;}
        if(wasLow && now<next)return false;
        wasLow=true;next=now+5d;
        return true;
    }
    internal void Reset(){wasLow=false;next=0;}
}
}
