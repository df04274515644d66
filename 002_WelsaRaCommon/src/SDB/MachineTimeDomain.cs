/*
 * Gives a WelsaRaDomain of MachineTimeItem, fixed to the name MachineTime, with PadValues on.
 */
namespace WelsaRa.Common.SDB
{
    public class MachineTimeDomain : WelsaRaDomain<MachineTimeItem>
    {
        public MachineTimeDomain() : base("MachineTime")
        {
            this.PadValues = true;
        }
    }
}
