/*
 * Immutable holder for a profile's numeric id, label and description. ToString yields the label,
 * so a list control that displays items by ToString shows it, while getId and getDescr recover the
 * rest of the selected entry.
 */
namespace certstoreupdater
{
    public class AProfile
    {
        private ulong m_id;
        private string m_label;
        private string m_descr;

        /************************
        * **** CONSTRUCTOR ***
        ********************/
        public AProfile(ulong id, string label, string descr)
        {
            m_id = id;
            m_label = label;
            m_descr = descr;
        }

        /*********************
        * ** PUBLIC **
        ******************/
        //muestra la etiqueta
        public override string ToString()
        {
            return m_label;
        }

        /********************
        * ** GET & SET **
        ******************/
        //accede a perfil (tras selección ComboBox) retorna ID referido
        public ulong getId()
        {
            return m_id;
        }
        public string getDescr()
        {
            return m_descr;
        }
    }
}
