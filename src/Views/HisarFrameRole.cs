/*
 * Names five frame roles; Primary is the default, with underlying value zero.
 */
using System.Windows;

namespace ObnoTra.Views;

public enum HisarFrameRole { Primary, Secondary, Spine, Status, Dialog }
