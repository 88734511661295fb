/*
 * Holds two mutable strings, which the constructor sets empty so neither starts null.
 */
namespace TimeAdjust
{
    internal class StringPair
    {
        internal string FirstValue;
        internal string SecondValue;

        public StringPair()
        {
            this.FirstValue = "";
            this.SecondValue = "";
        }
    }
}
