/*
 * An empty Windows Forms window whose constructor only builds the designer-defined 800 by 450
 * client area titled Form1.
 */
using System.Windows.Forms;
using OpenQA.Selenium;
using OpenQA.Selenium.Appium;
using OpenQA.Selenium.Appium.Windows;
using OpenQA.Selenium.Remote;
using Assert = Microsoft.VisualStudio.TestTools.UnitTesting.Assert;

namespace XV_Exploratory_Tests_NetFramework
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
