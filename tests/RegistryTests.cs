/*
 * Checks the RegistryFncs helpers against a key tree built fresh under the current user's hive for
 * each test instance. The constructor creates two nested device keys carrying a ParentIdPrefix
 * string, plus an empty usbprint sibling, and Dispose deletes the whole tree, so every test starts
 * from the same layout. The tests cover listing direct children, recursive search by value and by
 * name fragment, and mapping between hive keys and RegistryHive values in both directions.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace VELSATO.Tests
{
    public class RegistryFncsTests : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no dashes) per instance keeps test instances from
        /// sharing or colliding with a key tree.
        /// </summary>
        readonly string name = @"Software\VELSATOTest_" + Guid.NewGuid().ToString("N");
        readonly RegistryKey root;

        public RegistryFncsTests()
        {
            // CreateSubKey returns a writable key, which the later CreateSubKey and SetValue calls
            // through root need.
            root = Registry.CurrentUser.CreateSubKey(name);
            // CreateSubKey builds the intermediate usb and vid_1 keys on the way; the using closes
            // only the leaf handle.
            using (RegistryKey k = root.CreateSubKey(@"usb\vid_1\dev_a")) k.SetValue("ParentIdPrefix", "7&11");
            using (RegistryKey k = root.CreateSubKey(@"usb\vid_2\dev_b")) k.SetValue("ParentIdPrefix", "7&22");
            root.CreateSubKey("usbprint").Close();
        }

        public void Dispose()
        {
            // The handle is closed before the tree is deleted, so this instance holds nothing open
            // inside it.
            root.Close();
            Registry.CurrentUser.DeleteSubKeyTree(name);
        }

        [Fact]
        public void EnumerateKeys()
        {
            List<RegistryKey> keys = RegistryFncs.EnumerateKeys(root);
            List<string> names = keys.ConvertAll(k => k.ToString());
            names.Sort();
            // Only direct children are expected, not vid_1 or dev_a. Sorting makes the comparison
            // independent of enumeration order.
            Assert.Equal(new[] { root + @"\usb", root + @"\usbprint" }, names);
        }

        [Fact]
        public void SearchSubKeyValueFindsNestedKey()
        {
            RegistryKey k = RegistryFncs.SearchSubKeyValue(root, "ParentIdPrefix", "7&22");
            Assert.Equal(root + @"\usb\vid_2\dev_b", k.ToString());
            Assert.Null(RegistryFncs.SearchSubKeyValue(root, "ParentIdPrefix", "7&33"));
        }

        [Fact]
        public void SearchSubKeyValueSkipsNumericValue()
        {
            // The same value name, stored as a number, must not stop the search from reaching
            // dev_b or make the search for an absent value find something.
            using (RegistryKey k = root.CreateSubKey(@"usbprint\dev_n")) k.SetValue("ParentIdPrefix", 7);
            Assert.Equal(root + @"\usb\vid_2\dev_b", RegistryFncs.SearchSubKeyValue(root, "ParentIdPrefix", "7&22").ToString());
            Assert.Null(RegistryFncs.SearchSubKeyValue(root, "ParentIdPrefix", "7&33"));
        }

        [Fact]
        public void SearchSubKeyByNameFragment()
        {
            // A match one level down (vid_1) and one two levels down (dev_b) show that the name
            // search recurses and returns the matching key itself.
            Assert.Equal(root + @"\usb\vid_1", RegistryFncs.SearchSubKey(root, "vid_1").ToString());
            Assert.Equal(root + @"\usb\vid_2\dev_b", RegistryFncs.SearchSubKey(root, "dev_b").ToString());
            Assert.Null(RegistryFncs.SearchSubKey(root, "vid_3"));
        }

        [Fact]
        public void HiveNamesBothWays()
        {
            RegistryKey[] keys = { Registry.LocalMachine, Registry.CurrentUser, Registry.ClassesRoot, Registry.Users, Registry.CurrentConfig };
            RegistryHive[] hives = { RegistryHive.LocalMachine, RegistryHive.CurrentUser, RegistryHive.ClassesRoot, RegistryHive.Users, RegistryHive.CurrentConfig };
            for (int i = 0; i < keys.Length; i++)
            {
                Assert.Equal(hives[i], RegistryFncs.GetRegistryHive(keys[i]));
                Assert.Equal(keys[i].Name, RegistryFncs.GetRegistryHiveReplacement(hives[i]));
            }
            // A subkey of the current user's hive yields that hive too, not only the hive's root
            // key.
            Assert.Equal(RegistryHive.CurrentUser, RegistryFncs.GetRegistryHive(root));
        }
    }
}
