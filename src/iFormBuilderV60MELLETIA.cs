/*
 * Declares an empty class with no members or behaviour.
 */
using MySql.Data.MySqlClient;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Security.Cryptography;
using static IFormDataSaver.Models;

namespace IFormDataSaver
{
    class iFormBuilderV60MELLETIA
    {

    }
}
