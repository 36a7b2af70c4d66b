using System;
using System.Windows.Forms;
using Grapevine.Server;

namespace DalveNia
{
    public partial class Form1 : Form
    {
        private RestServer server;

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            server = new RestServer();
            server.Start();
            label1.Text = "API listening on http://" + server.Host + ":" + server.Port + "/";
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            server.Stop();
        }
    }
}
