/*
 * Holds application-wide feature switches behind one lazily created instance. Nothing here sets a
 * flag to true; other code may set them after first access.
 */
namespace Assets.SurveyViewer.Controller
{
    public class Customiser
    {
        private static Customiser instance;

        public bool AllowAnnotationEditor { get; set; }
        public bool AllowStoryEditor      { get; set; }
        public bool AllowBuildStandalone  { get; set; }
        public bool LocalMode             { get; set; }
        public bool AllowCrsManagement    { get; set; }


        /// <summary>
        /// The first read creates the object and runs Initialise, which turns every flag off; later
        /// reads return that same object.
        /// </summary>
        public static Customiser Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Customiser();
                    instance.Initialise();
                }

                return instance;
            }
        }

        private void Initialise()
        {
            AllowAnnotationEditor = false;
            AllowStoryEditor = false;
            LocalMode = false;
            AllowBuildStandalone = false;
            AllowCrsManagement = false;
        }
    }
}
