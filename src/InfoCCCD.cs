/*
 * Holds one record of seven strings, which the scanner fills from a line split on '|'. Values are
 * set only in the constructor and read back through getters, so a record never changes after it is
 * built.
 */
using System;

namespace NordeBex
{
    public class InfoCCCD
    {
        private String ID_Number;
        private String OldID_Number;
        private String Full_Name;
        private String Date_of_Birth;
        private String Sex;
        private String Permanent_Address;
        private String Date_of_Issuance;

        /// <summary>
        /// Arguments are stored as given, with no checks, so null or empty strings pass through.
        /// Parameter order must match the scanner's field order fields[0] to fields[6].
        /// </summary>
        public InfoCCCD(string idNumber, string oldIdNumber, string fullName, string dateOfBirth, string sex, string perAdd, string dateOfIss)
        {
            ID_Number = idNumber;
            OldID_Number = oldIdNumber;
            Full_Name = fullName;
            Date_of_Birth = dateOfBirth;
            Sex = sex;
            Permanent_Address = perAdd;
            Date_of_Issuance = dateOfIss;
        }

        public string getIDNumber() { return ID_Number; }
        public string getOldIDNumber() { return OldID_Number; }
        public string getFullName() {  return Full_Name; }
        public string getDateOfBirth() {  return Date_of_Birth; }
        public string getSex() {  return Sex; }
        public string getPermanentAddress() {  return Permanent_Address; }
        public string getDateOfIssuance() {  return Date_of_Issuance; }
    }
}
