/*
 * Holds a flat medication record as a nested type with public fields. It links to a parent record,
 * page and element by integer ids, and carries creation and modification audit strings. Its
 * medication fields and a raw JSON subform follow. Other code reaches Profiles through a static
 * import of Models.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IFormDataSaver
{
    class Models
    {
        public class Profiles

        {

            /// <summary>
            /// Integer ids default to 0 when a record never sets them.
            /// </summary>
            public int id;

            public int parent_record_id;

            public int parent_page_id;

            public int parent_element_id;

            /// <summary>
            /// Dates are plain strings, so no format is checked or parsed here.
            /// </summary>
            public string created_date;

            public string created_by;

            public string created_location;

            public string created_device_id;

            public string modified_date;

            public string modified_by;

            public string modified_location;

            public string modified_device_id;

            public string server_modified_date;

            public string javascript_state;

            public string visit_date;

            public string name_of_medication;

            public string start_date;

            public string new_or_changed;

            public string dose;

            public string route;

            public string frequency;

            public string frequency_other;

            public string diagnosis;

            public string discontinued_date;

            public string med_status;

            public string what_changes;

            public string initials;

            public string license_number;

            /// <summary>
            /// Kept as raw JSON, so any nested structure stays unparsed.
            /// </summary>
            public Newtonsoft.Json.Linq.JToken medlistsubform;

        }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public Models()
        {

        }
    }
}
