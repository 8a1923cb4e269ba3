using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelreRex.Enterprise.Storage.Migrations
{
    public partial class NewNameTable : Migration
    {
    }
}
