/*
 * Models one joystick on a controller port, identified by vendor and product ID, with arrays of
 * input and output control mappings. CheckJoystick compares the held controls with a fixed layout
 * for the detected model, and rebuilds both arrays with defaults when they do not fit.
 * PackControls runs afterwards and groups each primary input with its paired input and output in
 * PackInputControlsDic. Clone deep-copies the controls and re-packs the copy.
 */
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thorlabs.MCM301.Plugin.Model
{
    /// <summary>
    /// For UnknownJoystick, CheckJoystick and PackControls leave all state unchanged.
    /// </summary>
    public enum JoystickTypes
    {
        UnknownJoystick,
        MCMK3,
        MCMJ1
    }

    public class Joystick : BindableBase, IDisposable, ICloneable
    {
        // Joystick identification
        public const ushort MCMK3_Vendor_ID = 0x1313;
        /// <summary>
        /// Both models share vendor ID 0x1313, so only the product ID tells them apart.
        /// </summary>
        public const ushort MCMK3_Product_ID = 0x2005;
        public const ushort MCMJ1_Vendor_ID = 0x1313;
        public const ushort MCMJ1_Product_ID = 0x200D;

        private readonly ushort vendor_id;
        private readonly ushort product_id;
        private readonly byte port;

        /// <summary>
        /// Not readonly because CheckJoystick may swap in new arrays. An array obtained earlier
        /// through the properties then no longer reflects the joystick.
        /// </summary>
        private JoystickInputControl[] joystickInputControls;
        private JoystickOutputControl[] joystickOutputControls;

        /// <summary>
        /// Recomputed on each read, and both IDs must match one model's pair.
        /// </summary>
        public JoystickTypes JoystickTypes
        {
            get
            {
                if (product_id == MCMK3_Product_ID && vendor_id == MCMK3_Vendor_ID)
                {
                    return JoystickTypes.MCMK3;
                }

                if (product_id == MCMJ1_Product_ID && vendor_id == MCMJ1_Vendor_ID)
                {
                    return JoystickTypes.MCMJ1;
                }

                return JoystickTypes.UnknownJoystick;
            }
        }
        public JoystickInputControl[] JoystickInputControls => joystickInputControls;
        public JoystickOutputControl[] JoystickOutputControls => joystickOutputControls;
        /// <summary>
        /// Filled only by PackControls. Keys are input control objects compared by reference, since
        /// JoystickControl does not override Equals.
        /// </summary>
        public Dictionary<JoystickInputControl, List<JoystickControl>> PackInputControlsDic { get; }

        public ushort ProductId => product_id;
        public ushort VendorId => vendor_id;
        public byte Port => port;


        /// <summary>
        /// Both arrays start with every slot null. Fill them before calling CheckJoystick, whose
        /// predicates dereference every element.
        /// </summary>
        public Joystick(ushort vendor_id, ushort product_id, byte input_control_count, byte output_control_count, byte port)
        {
            this.vendor_id = vendor_id;
            this.product_id = product_id;

            joystickInputControls = new JoystickInputControl[input_control_count];
            joystickOutputControls = new JoystickOutputControl[output_control_count];
            this.port = port;
            PackInputControlsDic = new Dictionary<JoystickInputControl, List<JoystickControl>>();
        }
        /// <summary>
        /// The current controls are kept only if all of them carry this model's IDs and the counts
        /// below match. Otherwise both arrays are rebuilt and all settings are dropped, even if
        /// only one side failed.
        /// </summary>
        public void CheckJoystick()
        {
            if (this.JoystickTypes == JoystickTypes.MCMK3)
            {
                if (joystickInputControls.All(i => i.ProductID == MCMK3_Product_ID && i.VendorID == MCMK3_Vendor_ID))
                {
                    if (joystickOutputControls.All(i => i.ProductID == MCMK3_Product_ID && i.VendorID == MCMK3_Vendor_ID))
                    {
                        // Check count
                        if (joystickInputControls.Count(i => i.ControlNumber < 6) == 6)
                        {
                            if (joystickOutputControls.Count(i => i.ControlNumber < 3) == 3)
                            {
                                return;
                            }
                        }
                    }
                }

                joystickInputControls = new JoystickInputControl[6];
                // Input control
                for (byte i = 0; i < 6; i++)
                {
                    // Target port is a one-bit mask of this port, e.g. port 2 gives 2^2 = 4. Speed
                    // starts at 255 and every other setting at zero.
                    joystickInputControls[i] = new JoystickInputControl(port, i, MCMK3_Vendor_ID, MCMK3_Product_ID, (byte)(Math.Pow(2, port)), 0, 0x00000000, 0x00, 0x00, 0x00, 255, 0x00, 0x00, 0x00000000, 0);
                }

                // Input control
                joystickInputControls[0].DestinationSlot = 0x10;
                // Inputs i and i+3 share destination slot 0x10, 0x20 or 0x40, which is the same
                // pairing PackControls uses to group them.
                joystickInputControls[3].DestinationSlot = 0x10;
                joystickInputControls[1].DestinationSlot = 0x20;
                joystickInputControls[4].DestinationSlot = 0x20;
                joystickInputControls[2].DestinationSlot = 0x40;
                joystickInputControls[5].DestinationSlot = 0x40;

                joystickInputControls[3].Mode = joystickInputControls[4].Mode = joystickInputControls[5].Mode = 0x05;

                // Output control
                joystickOutputControls = new JoystickOutputControl[3];
                for (byte i = 0; i < 3; i++)
                {
                    // Source slot 2^(i+4) gives 0x10, 0x20 and 0x40 for i = 0, 1 and 2, matching
                    // the destination slot of inputs i and i+3.
                    joystickOutputControls[i] = new JoystickOutputControl(port, i, 0x08, MCMK3_Vendor_ID, MCMK3_Product_ID, 0x0e, 0x00, 0x03, 0x03, (byte)Math.Pow(2, (i + 4)), 0x00, 0x00, 0x00);
                }
            }
            else if (this.JoystickTypes == JoystickTypes.MCMJ1)
            {
                if (joystickInputControls.All(i => i.ProductID == MCMJ1_Product_ID && i.VendorID == MCMJ1_Vendor_ID))
                {
                    if (joystickOutputControls.All(i => i.ProductID == MCMJ1_Product_ID && i.VendorID == MCMJ1_Vendor_ID))
                    {
                        // Check count
                        if (joystickInputControls.Count(i => i.ControlNumber < 5) == 5)
                        {
                            if (joystickOutputControls.Count(i => i.ControlNumber < 2) == 2)
                            {
                                return;
                            }
                        }
                    }
                }

                joystickInputControls = new JoystickInputControl[5];
                // Input control
                for (byte i = 0; i < 5; i++)
                {
                    // Speed starts at 0 here, unlike MCMK3, and controls 2 to 4 raise it to 255
                    // below.
                    joystickInputControls[i] = new JoystickInputControl(port, i, MCMJ1_Vendor_ID, MCMJ1_Product_ID, (byte)(Math.Pow(2, port)), 0, 0x00000000, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00000000, 0);
                }

                // Input control
                joystickInputControls[0].DestinationSlot = 0x10;
                joystickInputControls[1].DestinationSlot = 0x20;
                // Inputs 2 and 3 share slots 0x10 and 0x20 with inputs 0 and 1, matching the i and
                // 2+i grouping in PackControls. Input 4 belongs to no group.
                joystickInputControls[2].Mode = 0x05;
                joystickInputControls[2].Speed = 255;
                joystickInputControls[2].DestinationSlot = 0x10;
                joystickInputControls[3].Mode = 0x05;
                joystickInputControls[3].Speed = 255;
                joystickInputControls[3].DestinationSlot = 0x20;
                // Its target is a bitmask: 2^0 + 2^1 = 3 sets bits 0 and 1.
                joystickInputControls[4].Mode = 0x15;
                joystickInputControls[4].Speed = 255;
                joystickInputControls[4].TargetControlNumber = (byte)(Math.Pow(2, 0) + Math.Pow(2, 1)); // SL & SR

                // Output control
                joystickOutputControls = new JoystickOutputControl[2];
                for (byte i = 0; i < 2; i++)
                {
                    joystickOutputControls[i] = new JoystickOutputControl(port, i, 0x08, MCMJ1_Vendor_ID, MCMJ1_Product_ID, 0x00, 0x02, 0x03, 0x04, 0x00, 0x00, 0x00, 0x00);
                }
                // Slots 0x10 and 0x20 tie outputs 0 and 1 to input pairs 0/2 and 1/3.
                joystickOutputControls[0].SourceSlot = 0x10;
                joystickOutputControls[1].SourceSlot = 0x20;
        }
            
        }

        /// <summary>
        /// Run after CheckJoystick, which guarantees that the fixed indices read here exist. Null
        /// entries are skipped. A second call on the same instance throws, because Dictionary.Add
        /// rejects keys that are already present.
        /// </summary>
        public void PackControls()
        {
            if (this.JoystickTypes == JoystickTypes.MCMK3)
            {
                // Input control && output control
                for (int i = 0; i < 3; i++)
                {
                    if (joystickInputControls[i] != null)
                    {
                        // For example, key input 1 maps to [input 4, output 1], in that order.
                        var temp = new List<JoystickControl>();
                        if (joystickInputControls[3 + i] != null)
                        {
                            temp.Add(joystickInputControls[3 + i]);
                        }
                        if (JoystickOutputControls[i] != null)
                        {
                            temp.Add(JoystickOutputControls[i]);
                        }

                        PackInputControlsDic.Add(joystickInputControls[i], temp);
                    }
                }
            }
            else if (this.JoystickTypes == JoystickTypes.MCMJ1)
            {
                for (int i = 0; i < 2; i++)
                {
                    if (joystickInputControls[i] != null)
                    {
                        var temp = new List<JoystickControl>();
                        if (joystickInputControls[2 + i] != null)
                        {
                            temp.Add(joystickInputControls[2 + i]);
                        }
                        if (JoystickOutputControls[i] != null)
                        {
                            temp.Add(JoystickOutputControls[i]);
                        }

                        PackInputControlsDic.Add(joystickInputControls[i], temp);
                    }
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Copies each non-null control through its own Clone and leaves nulls in place.
        /// CheckJoystick is not run, so the layout is copied as it is.
        /// </summary>
        public object Clone()
        {
            Joystick temp = new(vendor_id, product_id, (byte)joystickInputControls.Length, (byte)joystickOutputControls.Length, port);
            for (int i = 0; i < joystickInputControls.Length; i++)
            {
                if (joystickInputControls[i] != null)
                {
                    temp.joystickInputControls[i] = (JoystickInputControl)joystickInputControls[i].Clone();
                }
            }

            for (int i = 0; i < joystickOutputControls.Length; i++)
            {
                if (JoystickOutputControls[i] != null)
                {
                    temp.joystickOutputControls[i] = (JoystickOutputControl)joystickOutputControls[i].Clone();
                }
            }

            // Re-packing fills the new dictionary with the cloned controls as keys, so it shares
            // no entries with the source.
            temp.PackControls();

            return temp;
        }
    }
}
