/*
 * Holds the fields of one TMCL command. The constructor sets the command byte, defaults address to
 * 1, and sets type, motor and value to 0.
 */
namespace BranoTro.ClampMotor
{
    public class TmclCommand
    {
        public char Address { get; set; }
        public char Command { get; set; }
        public char Type { get; set; }
        public char Motor { get; set; }
        public int Value { get; set; }

        public TmclCommand(char command)
        {
            Command = command;

            //default values
            Address = (char)1;
            Type = (char)0;
            Motor = (char)0;
            Value = 0;
        }

    }
}
