/*
 * Names fixed GUIDs for the comparison operators a design condition can use, from Equal to Range.
 * The fields are static readonly rather than const because a Guid cannot be a constant, so their
 * values are created when the class is first used.
 */
using System;

namespace Player.Core.Services.DesignCondition
{
    public static class DesignConditionOperator
    {
        public static readonly Guid NotEqual = new Guid("F9EC377A-FF16-4118-85B5-0122BE9725C3");
        public static readonly Guid LessThan = new Guid("4A9994AC-2619-4D54-9E3A-20C4662BAB5B");
        public static readonly Guid LessThanOrEqual = new Guid("5354B015-23F5-406C-B328-57879E6E1CF1");
        public static readonly Guid GreaterThanOrEqual = new Guid("70D6B09A-EAB7-4633-B7B9-5F20578A3665");
        public static readonly Guid Equal = new Guid("5A186E64-6BE9-4A6E-99AE-B1D89CA40886");
        public static readonly Guid GreaterThan = new Guid("D89AE47B-22A1-42E1-956F-BEFB73821D19");
        public static readonly Guid Range = new Guid("E5EDD850-4786-498E-A9C6-89E70FA9B086");
    }
}
