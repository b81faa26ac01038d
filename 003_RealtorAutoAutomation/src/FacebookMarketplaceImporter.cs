namespace RealtorAuto.Automation;
